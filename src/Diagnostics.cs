/*
 * Runs the program in a command-line check mode and writes a JSON report of what passed. Run takes
 * the command from the first argument and builds a ProfileInstaller rooted in a timestamped
 * scratch folder under local application data. Depending on the command, it drives the main form
 * and its dialogs offscreen, opens the preview UI, runs the client launch checks, or activates and
 * then applies and restores each prompt mode. The form and dialog checks share the Offscreen,
 * CheckGeometry and Capture helpers. Any exception is caught, recorded in the report and turned
 * into exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Web.Script.Serialization;

namespace OnlineProfileManager
{
    internal static class Diagnostics
    {
        /// <summary>
        /// Turns a failed check into an exception, so Run's catch records the description as the
        /// report's error text.
        /// </summary>
        private static void Require(bool condition, string description) { if (!condition) throw new InvalidOperationException(description); }
        private static void Capture(Form form, string path)
        {
            // Forces pending layout and drains the message queue before drawing, so the image
            // shows the current size and child positions.
            form.PerformLayout(); Application.DoEvents();
            using (var bitmap = new Bitmap(form.Width, form.Height)) { form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size)); bitmap.Save(path); }
        }
        /// <summary>
        /// Manual start position is needed, or the location set here would be replaced when the
        /// form is shown. The far-off location and hidden taskbar entry let real windows be shown
        /// and measured without appearing on the desktop.
        /// </summary>
        private static void Offscreen(Form form) { form.ShowInTaskbar = false; form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-32000, -32000); }
        /// <summary>
        /// Depth-first, pre-order walk that yields every descendant control, recursing into nested
        /// containers.
        /// </summary>
        private static IEnumerable<Control> Children(Control root) { foreach (Control child in root.Controls) { yield return child; foreach (var descendant in Children(child)) yield return descendant; } }
        private static void CheckGeometry(Control root)
        {
            foreach (var control in Children(root))
            {
                // Hidden, unparented and zero-sized controls are skipped, because their bounds say
                // nothing about the visible layout.
                if (!control.Visible || control.Parent == null || control.Width == 0 || control.Height == 0) continue;
                var b = control.Bounds; var size = control.Parent.ClientSize;
                // Allows two pixels of slack on each side. For example, a child whose Right is 402
                // in a 400-wide client area passes, and 403 fails.
                bool inside = b.Left >= -2 && b.Top >= -2 && b.Right <= size.Width + 2 && b.Bottom <= size.Height + 2;
                Require(inside, "Control outside parent: " + control.GetType().Name + " " + control.Text + " bounds=" + b + " parent=" + size);
            }
        }
        /// <summary>
        /// Shows the same dialog twice, modally over owner. The first time it checks the frameless
        /// style, the accept and cancel wiring and the initial focus, then checks geometry, saves
        /// an image and clicks cancel, expecting Cancel. The second time it clicks the primary
        /// button and expects OK. It returns an anonymous summary for the report.
        /// </summary>
        private static object DialogCheck(Form owner, string title, string text, string primary, string cancel, DialogTone tone, string path)
        {
            // Exceptions in the Shown callback are raised inside the dialog's message loop, so
            // they are stored here and rethrown after ShowDialog returns.
            Exception failure = null;
            using (var dialog = new AppDialog(title, text, primary, cancel, tone))
            {
                // BeginInvoke defers the checks until the Shown handler has returned, so the
                // dialog is fully displayed and its focus is settled before ActiveControl is read.
                Offscreen(dialog); dialog.Shown += (s, e) => dialog.BeginInvoke((Action)(() => {
                    try {
                        Require(dialog.FormBorderStyle == FormBorderStyle.None, "Dialog has system caption.");
                        Require(dialog.AcceptButton == dialog.PrimaryButton, "Primary action mismatch.");
                        Require(dialog.CancelButton == dialog.CancelAction, "Cancel action mismatch.");
                        Require(dialog.ActiveControl == dialog.CancelAction, "Confirmation should focus cancellation by default.");
                        CheckGeometry(dialog); Capture(dialog, path); dialog.CancelAction.PerformClick();
                    } catch (Exception ex) { failure = ex; dialog.Close(); }
                }));
                // Closing a modal dialog after a failure also yields Cancel, so the stored failure
                // must be checked before the result.
                var result = dialog.ShowDialog(owner); if (failure != null) throw failure; Require(result == DialogResult.Cancel, "Cancel did not preserve the current state.");
            }
            // A new dialog is built because the first one is disposed. This pass exercises only
            // the primary button.
            using (var dialog = new AppDialog(title, text, primary, cancel, tone)) { Offscreen(dialog); dialog.Shown += (s, e) => dialog.BeginInvoke((Action)(() => dialog.PrimaryButton.PerformClick())); Require(dialog.ShowDialog(owner) == DialogResult.OK, "Primary action did not return confirmation."); }
            // The flags are fixed values; reaching this line means every check above passed for
            // this dialog.
            return new { title = title, primary = primary, cancel = cancel, is_confirm = true, no_focus = true, image = path };
        }
        /// <summary>
        /// Expects args[0] to be a command. The only further option is --report followed by a path,
        /// which replaces the default report.json in the timestamped folder. Returns 0 on success
        /// and 1 on failure, and writes the report in both cases.
        /// </summary>
        internal static int Run(string[] args)
        {
            // Each run gets its own timestamped folder, so the installer's home and local
            // directories below are scratch paths rather than the user's own folders.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "obtetix", "在线配置部署工具", "checks", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            string report = Path.Combine(folder, "report.json");
            var result = new Dictionary<string, object>(); int code = 0;
            try
            {
                // Parsing starts at index 1 because index 0 is the command. The report path is
                // made absolute, and any other argument aborts before work starts.
                for (int i = 1; i < args.Length; i++) if (args[i] == "--report") report = Path.GetFullPath(args[++i]); else throw new ArgumentException("Unknown argument.");
                Directory.CreateDirectory(Path.GetDirectoryName(report));
                string home = Path.Combine(folder, "home"), local = Path.Combine(folder, "local");
                var installer = new ProfileInstaller(home, local, Path.Combine(home, ".codex"));
                result["real_configuration_modified"] = false;
                // Entries are added as each step passes, so after a failure the report still holds
                // the keys set up to that point.
                if (args[0] == "--client-check") { result["client_launch"] = ClientLaunchChecks.Run(); }
                else if (args[0] == "--ui-preview") { Application.Run(new SimpleMainForm(installer, false)); result["success"] = true; }
                else if (args[0] == "--ui-smoke" || args[0] == "--ui-check")
                {
                    using (var form = new SimpleMainForm(installer, false))
                    {
                        // DoEvents processes the show and layout messages, so the sizes and fonts
                        // are final before the assertions.
                        Offscreen(form); form.Show(); Application.DoEvents();
                        Require(form.FormBorderStyle == FormBorderStyle.None, "System title bar is still present.");
                        // 10.5 points is the smallest body font size accepted.
                        Require(form.Font.SizeInPoints >= 10.5f, "Body text was not enlarged.");
                        CheckGeometry(form); string image = Path.Combine(Path.GetDirectoryName(report), "在线版界面.png"); Capture(form, image); result["image"] = image;
                        result["borderless"] = true; result["body_font_pt"] = form.Font.SizeInPoints; result["minimize_accessible_name"] = form.MinimizeAction.AccessibleName; result["close_accessible_name"] = form.CloseAction.AccessibleName;
                        // The form has no system title bar, so minimizing and restoring go through
                        // its own caption buttons.
                        form.MinimizeAction.PerformClick(); Application.DoEvents();
                        Require(form.WindowState == FormWindowState.Minimized, "Minimize action failed.");
                        form.WindowState = FormWindowState.Normal; Application.DoEvents(); result["minimize_and_restore"] = true;
                        // --ui-check adds the dialog checks and a compact-size check on top of the
                        // smoke steps.
                        if (args[0] == "--ui-check")
                        {
                            var dialogs = new List<object>(); string folderPath = Path.GetDirectoryName(report);
                            // The deployment confirmation shows the installer's real preview text
                            // for default options, so the saved image reflects actual output.
                            dialogs.Add(DialogCheck(form, "确认下载并部署", installer.Preview(new InstallOptions()), "确认部署", "暂不部署", DialogTone.Neutral, Path.Combine(folderPath, "部署确认预览.png")));
                            dialogs.Add(DialogCheck(form, "确认还原配置", "将恢复最近一次部署前的文件和配置。\r\n\r\n当前文件会先另存一份备份，便于追溯。还原完成后需重启 Codex。", "确认还原", "保留当前配置", DialogTone.Warning, Path.Combine(folderPath, "还原确认预览.png")));
                            dialogs.Add(DialogCheck(form, "配置部署完成", "资源包已校验并部署，原配置已自动备份。\r\n\r\n自动寻找本机 ChatGPT；未运行时直接启动，已运行时先正常退出。请先保存当前工作。", "启动 / 重启", "稍后处理", DialogTone.Success, Path.Combine(folderPath, "完成提示预览.png")));
                            // The error alert passes null for cancel, so it is checked with a
                            // single primary click instead of through DialogCheck.
                            using (var dialog = new AppDialog("操作未完成", "设备凭据已失效，请重新输入激活码。", "知道了", null, DialogTone.Error))
                            {
                                Offscreen(dialog); dialog.Shown += (s, e) => dialog.BeginInvoke((Action)(() => { Capture(dialog, Path.Combine(folderPath, "错误提示预览.png")); dialog.PrimaryButton.PerformClick(); }));
                                Require(dialog.ShowDialog(form) == DialogResult.OK, "Alert acknowledgement failed.");
                            }
                            result["dialogs"] = dialogs; result["alert_acknowledgement"] = true;
                            // Shrinking to 960 by 700 and rerunning the geometry check catches
                            // controls that overflow a smaller window.
                            form.Size = new Size(960, 700); Application.DoEvents(); CheckGeometry(form); Capture(form, Path.Combine(folderPath, "紧凑窗口预览.png")); result["compact_geometry"] = true;
                        }
                        // The form turning invisible after the close click is taken as proof that
                        // the close action worked.
                        form.CloseAction.PerformClick(); Application.DoEvents(); Require(!form.Visible, "Close action failed."); result["close_action"] = true;
                    }
                }
                else if (args[0] == "--self-check")
                {
                    // The activation key is read only from the environment, and a blank value
                    // fails before activation is attempted.
                    string key = Environment.GetEnvironmentVariable("CODEX_CHECK_KEY"); if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Missing CODEX_CHECK_KEY.");
                    installer.ActivateAsync(key).GetAwaiter().GetResult(); result["activation"] = installer.IsPackageReady;
                    var modes = new List<object>();
                    // Each mode is applied and then restored in turn, so the second mode starts
                    // from the restored state. CanRestore must be false after each restore.
                    foreach (string mode in new[] { "open", "stable" })
                    {
                        var options = new InstallOptions { PromptMode = mode };
                        // GetAwaiter().GetResult() blocks on the task and rethrows its original
                        // exception, not an AggregateException.
                        string preview = installer.ApplyAsync(options).GetAwaiter().GetResult(); Require(installer.DeployedPromptMode == mode, "Mode differs.");
                        string restore = installer.RestoreLatestAsync().GetAwaiter().GetResult(); Require(!installer.CanRestore, "Restore pending.");
                        modes.Add(new { mode = mode, preview = preview, restore = restore });
                    }
                    result["modes"] = modes; result["release"] = installer.PackageVersion;
                }
                else { throw new ArgumentException("Unknown command."); }
                result["success"] = true;
            }
            catch (Exception ex) { result["success"] = false; result["error"] = ex.GetBaseException().ToString(); code = 1; }
            // Created again because argument parsing can fail before the earlier CreateDirectory
            // runs.
            Directory.CreateDirectory(Path.GetDirectoryName(report));
            // JavaScriptSerializer converts the dictionary and its anonymous objects to JSON, and
            // UTF8Encoding(false) writes the file without a byte order mark.
            File.WriteAllText(report, new JavaScriptSerializer().Serialize(result), new UTF8Encoding(false));
            return code;
        }
    }
}
