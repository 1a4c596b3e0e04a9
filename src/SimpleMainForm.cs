/*
 * A borderless window with a sidebar, a caption bar and a stacked work area drives a
 * ProfileInstaller through device activation, credential resume, deployment, restore, client
 * launch and an environment check. Every action runs through Operation, which uses the busy flag
 * to drop overlapping requests, disables the inputs through RefreshUi, and records the start and
 * outcome in the status labels and the log. Exceptions inside an action become an error result and
 * a dialog rather than escaping the handler. Long installer calls report progress through a
 * callback that posts back to the UI thread. Deploy and restore are enabled only while the
 * installer reports a ready package or a restorable backup.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OnlineProfileManager {
    internal sealed class SimpleMainForm : BorderlessForm {
        readonly ProfileInstaller installer;
        /// <summary>
        /// Set only by Operation. It gates every action, the enabled state computed in RefreshUi,
        /// and FormClosing, which refuses to close the window while it is true.
        /// </summary>
        bool busy;
        readonly TextBox key = new TextBox();
        readonly RichTextBox log = new RichTextBox();
        readonly ActionButton activate = new ActionButton("绑定设备", true); readonly ActionButton deploy = new ActionButton("下载并部署   →", true);
        readonly ActionButton restore = new ActionButton("还原上次部署", false); readonly ActionButton resume = new ActionButton("恢复凭据", false);
        readonly ActionButton launch = new ActionButton("启动 ChatGPT  ↗", false);
        readonly ActionButton installHelp = new ActionButton("安装帮助", false);
        /// <summary>
        /// Only the Checked state of these cards is read, by Options and at construction. If stable
        /// is checked, stable mode is used whatever open says.
        /// </summary>
        readonly ModeCard open = new ModeCard("开放模式", "原版配置 · 灵活部署"); readonly ModeCard stable = new ModeCard("稳定模式", "原版配置 · 稳定优先");
        readonly CheckBox claude = new CheckBox();
        readonly Label state = UiTheme.Text("○  待激活", 10.5F, UiTheme.Accent, true), version = UiTheme.Text("设备凭据加密保存在本机，不保存激活码。", 10F, UiTheme.Muted);
        readonly Label status = UiTheme.Text(string.Empty, 11.5F, UiTheme.Ink, true), detail = UiTheme.Text(string.Empty, 10.5F, UiTheme.Muted);
        /// <summary>
        /// resultDetails holds the full message from the last SetResult call so the details link
        /// can show it. The status label may be too small to show all of it.
        /// </summary>
        readonly ProgressBar progress = new ProgressBar(); internal readonly CaptionButton MinimizeAction = new CaptionButton(CaptionAction.Minimize), CloseAction = new CaptionButton(CaptionAction.Close); readonly ToolTip tooltips = new ToolTip(); string resultDetails = "";
        internal SimpleMainForm(ProfileInstaller installer, bool autoConnect = true) {
            // A null installer is rejected at once, because the mode card and RefreshUi read from
            // it while the layout is still being built.
            this.installer = installer ?? throw new ArgumentNullException(nameof(installer)); Text = "Codex 配置中心"; StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(1080, 800); MinimumSize = new Size(960, 680);
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty }; root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 216F)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F)); Controls.Add(root);
            root.Controls.Add(CreateSidebar(), 0, 0); TableLayoutPanel content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty }; content.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F)); content.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); root.Controls.Add(content, 1, 0); content.Controls.Add(CreateChrome(), 0, 0);
            TableLayoutPanel stack = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, Padding = new Padding(28, 6, 28, 18), Margin = Padding.Empty };
            // A height of 0 marks the one percent row that takes the leftover space. Rows 1, 3 and
            // 5 are 14-pixel gaps between the heading, activation card, mode card and output card.
            // Row 6, the output card, absorbs any resizing. Rows 7 and 8 hold the button strip and
            // the footer line.
            foreach (int height in new[] { 68, 14, 150, 14, 142, 14, 0, 62, 29 }) stack.RowStyles.Add(new RowStyle(height == 0 ? SizeType.Percent : SizeType.Absolute, height == 0 ? 100F : height)); content.Controls.Add(stack, 0, 1);
            TableLayoutPanel heading = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty }; heading.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 75F)); heading.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            TableLayoutPanel headingText = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty }; headingText.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F)); headingText.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            headingText.Controls.Add(UiTheme.Text("部署，更有条理。", 25F, UiTheme.Ink, true), 0, 0); headingText.Controls.Add(UiTheme.Text("在线交付配置，让每次改动都可追溯。", 10.5F, UiTheme.Muted), 0, 1); heading.Controls.Add(headingText, 0, 0);
            SurfacePanel pill = new SurfacePanel { Fill = Color.FromArgb(21, 46, 43), Border = Color.FromArgb(35, 78, 66), Radius = 18, Margin = new Padding(0, 12, 0, 16), Padding = new Padding(10, 0, 8, 0) };
            state.TextAlign = ContentAlignment.MiddleCenter;
            pill.Controls.Add(state);
            heading.Controls.Add(pill, 1, 0);
            stack.Controls.Add(heading, 0, 0); stack.Controls.Add(CreateActivationCard(), 0, 2); stack.Controls.Add(CreateModeCard(), 0, 4); stack.Controls.Add(CreateOutputCard(), 0, 6);
            TableLayoutPanel buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(0, 14, 0, 0), Margin = Padding.Empty }; buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 184F)); buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F)); restore.Margin = new Padding(0, 0, 12, 0);
            restore.Click += async (s, e) => await Restore();
            deploy.Click += async (s, e) => await Deploy();
            buttons.Controls.Add(restore, 0, 0); buttons.Controls.Add(deploy, 1, 0); stack.Controls.Add(buttons, 0, 7);
            // NormalizeLayout runs only after every child control has been added. The first
            // SetResult seeds the status and log, and RefreshUi sets the initial enabled state
            // from the installer.
            stack.Controls.Add(UiTheme.Text("签名校验  ·  保留接口与模型设置  ·  部署前自动备份", 9.5F, UiTheme.Muted), 0, 8); UiTheme.NormalizeLayout(this); SetResult("准备就绪", "先绑定设备，再选择需要部署的配置模式。", false); RefreshUi();
            // Work waits for Shown, so the window handle exists for dialogs and BeginInvoke. The
            // automatic flag changes only the title shown when no stored credentials are found.
            this.Shown += async (s, e) => { FitWorkingArea(); if (autoConnect) await Resume(true); };
            // The log box is hidden when the client height drops below the DPI-scaled value of
            // 740. Cancelling FormClosing while busy blocks every close path, not only the caption
            // button. Pressing Enter triggers activation through AcceptButton.
            this.SizeChanged += (s, e) => log.Visible = ClientSize.Height >= Dpi(740F); FormClosing += (s, e) => { if (busy) e.Cancel = true; }; AcceptButton = activate;
        }
        Control CreateSidebar() {
            Panel side = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Sidebar, Padding = new Padding(24, 26, 22, 20), Margin = Padding.Empty }; TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 11, Margin = Padding.Empty };
            // The 0F row at index 5 is the single stretch row. It pushes the launch, help and site
            // buttons and the footer text down to the bottom of the sidebar.
            foreach (float height in new[] { 64F, 45F, 48F, 32F, 100F, 0F, 46F, 42F, 42F, 58F, 26F }) layout.RowStyles.Add(new RowStyle(height == 0F ? SizeType.Percent : SizeType.Absolute, height == 0F ? 100F : height));
            TableLayoutPanel brand = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty }; brand.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 61F)); brand.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            brand.Controls.Add(new PictureBox {
                Image = BrandAssets.Logo,
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                Margin = new Padding(0, 7, 11, 7)
            }, 0, 0);
            brand.Controls.Add(UiTheme.Text("CODEX\n配置中心", 13.5F, UiTheme.Accent, true), 1, 0); layout.Controls.Add(brand, 0, 0);
            layout.Controls.Add(UiTheme.Text("YOUR CLOUD WORKSPACE", 8.5F, UiTheme.Muted), 0, 1);
            SurfacePanel tag = new SurfacePanel { Fill = Color.FromArgb(25, 50, 47), Border = Color.FromArgb(34, 75, 63), Padding = new Padding(13, 0, 8, 0), Radius = 8 }; tag.Controls.Add(UiTheme.Text("◈   在线配置部署", 11F, UiTheme.Accent, true)); layout.Controls.Add(tag, 0, 2); layout.Controls.Add(UiTheme.Text("连接设备\n轻松管理配置", 17F, UiTheme.Ink, true), 0, 4);
            // UseShellExecute lets the shell open the address in the default handler. Any failure
            // is shown as an error dialog and does not propagate out of the click handler.
            ActionButton site = new ActionButton("打开配置中心  ↗"); site.Click += (s, e) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://codex.cynorix.vip") { UseShellExecute = true }); } catch (Exception error) { AppDialog.Alert(this, "网站未打开", error.GetBaseException().Message, "知道了", DialogTone.Error); } }; layout.Controls.Add(site, 0, 8);
            // Passing false means the launch path only looks for and starts the client. It does
            // not restart a running one.
            launch.Click += async (sender, args) => await LaunchChatGpt(false); layout.Controls.Add(launch, 0, 6);
            installHelp.Click += async (sender, args) => await ShowInstallationHelp(); layout.Controls.Add(installHelp, 0, 7);
            layout.Controls.Add(UiTheme.Text("codex.cynorix.vip\n设备绑定 · 签名交付", 9.5F, UiTheme.Muted), 0, 9); layout.Controls.Add(UiTheme.Text("CLIENT 1.0.4", 9F, UiTheme.Muted), 0, 10); side.Controls.Add(layout); return side;
        }
        Control CreateChrome() {
            // The columns are a stretch column for the title, a 12-pixel gap, and two fixed
            // 42-pixel caption buttons.
            TableLayoutPanel bar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Padding = new Padding(28, 0, 12, 0), Margin = Padding.Empty, Name = "WindowChrome", ColumnStyles = { new ColumnStyle(SizeType.Percent, 100F), new ColumnStyle(SizeType.Absolute, 12F), new ColumnStyle(SizeType.Absolute, 42F), new ColumnStyle(SizeType.Absolute, 42F) } };
            Label title = UiTheme.Text("配置中心   /   工作台", 9.5F, UiTheme.Muted); bar.Controls.Add(title, 0, 0);
            MinimizeAction.Click += (s, e) => WindowState = FormWindowState.Minimized; CloseAction.Click += (s, e) => Close(); bar.Controls.Add(MinimizeAction, 2, 0); bar.Controls.Add(CloseAction, 3, 0);
            // Both the bar and its title label are made draggable. Otherwise a press on the label
            // would not move the borderless window.
            tooltips.SetToolTip(MinimizeAction, "最小化"); tooltips.SetToolTip(CloseAction, "关闭"); UiTheme.Drag(bar, this); UiTheme.Drag(title, this); return bar;
        }
        Control CreateActivationCard() {
            SurfacePanel card = new SurfacePanel(); TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3, Margin = Padding.Empty };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 116F)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 116F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Label headline = UiTheme.Text("01   设备激活", 12F, UiTheme.Ink, true); layout.Controls.Add(headline, 0, 0); layout.SetColumnSpan(headline, 3);
            SurfacePanel input = new SurfacePanel { Fill = UiTheme.Input, Padding = new Padding(14, 11, 14, 8), Margin = new Padding(0, 0, 12, 0), Radius = 8 };
            // The input is masked, and MaxLength caps typed or pasted text at 256 characters.
            key.BorderStyle = BorderStyle.None; key.BackColor = UiTheme.Input; key.ForeColor = UiTheme.Ink; key.Font = UiTheme.Font(12F); key.Dock = DockStyle.Fill; key.UseSystemPasswordChar = true; key.MaxLength = 256; key.AccessibleName = "激活码"; key.Name = "LicenseCode";
            // SurfacePanel draws its own border, so Invalidate is needed for the focus colour
            // change to repaint.
            key.GotFocus += (s, e) => { input.Border = UiTheme.Accent; input.Invalidate(); }; key.LostFocus += (s, e) => { input.Border = UiTheme.Line; input.Invalidate(); };
            input.Controls.Add(key); layout.Controls.Add(input, 0, 1);
            activate.Margin = new Padding(0, 0, 10, 0);
            activate.Click += async (s, e) => await ActivateDevice();
            resume.Click += async (s, e) => await Resume(false);
            layout.Controls.Add(activate, 1, 1); layout.Controls.Add(resume, 2, 1);
            layout.Controls.Add(version, 0, 2); layout.SetColumnSpan(version, 3); card.Controls.Add(layout); return card;
        }
        Control CreateModeCard() {
            SurfacePanel card = new SurfacePanel(); TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = Padding.Empty };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.Controls.Add(UiTheme.Text("02   选择配置模式", 12F, UiTheme.Ink, true), 0, 0); claude.Text = "同步 Claude"; claude.Font = UiTheme.Font(10.5F); claude.ForeColor = UiTheme.Muted; claude.Dock = DockStyle.Fill; claude.CheckAlign = ContentAlignment.MiddleRight; claude.TextAlign = ContentAlignment.MiddleRight; claude.Padding = new Padding(0, 0, 2, 0); layout.Controls.Add(claude, 1, 0);
            open.Margin = new Padding(0, 4, 7, 0); stable.Margin = new Padding(7, 4, 0, 0);
            // Only an exact "stable" from the installer preselects the stable card. Any other
            // value, including null, preselects open, so exactly one card starts checked.
            stable.Checked = installer.DeployedPromptMode == "stable"; open.Checked = !stable.Checked; layout.Controls.Add(open, 0, 1); layout.Controls.Add(stable, 1, 1); card.Controls.Add(layout); return card;
        }
        Control CreateOutputCard() {
            SurfacePanel card = new SurfacePanel { Padding = new Padding(20, 12, 20, 14) }; TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = Padding.Empty };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 27F)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 5F));
            TableLayoutPanel title = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            title.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            title.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 86F));
            title.Controls.Add(status, 0, 0);
            LinkLabel details = new LinkLabel {
                Text = "查看详情  ↗",
                Dock = DockStyle.Fill,
                LinkColor = UiTheme.Accent,
                ActiveLinkColor = UiTheme.Ink,
                VisitedLinkColor = UiTheme.Accent,
                TextAlign = ContentAlignment.MiddleRight,
                Font = UiTheme.Font(9.5F),
                Margin = Padding.Empty
            };
            // Reads status.Text and resultDetails when clicked, so it always shows the most recent
            // result.
            details.LinkClicked += (s, e) => AppDialog.Alert(this, status.Text, resultDetails, "知道了");
            title.Controls.Add(details, 1, 0);
            layout.Controls.Add(title, 0, 0); layout.Controls.Add(detail, 0, 1);
            // ReadOnly and DetectUrls false keep the log a plain, non-editable transcript of
            // SetResult entries.
            log.Dock = DockStyle.Fill; log.Multiline = true; log.ReadOnly = true; log.ScrollBars = RichTextBoxScrollBars.Vertical; log.DetectUrls = false; log.BackColor = UiTheme.Surface; log.ForeColor = UiTheme.Muted; log.BorderStyle = BorderStyle.None; log.Font = UiTheme.Font(9.5F); log.Margin = new Padding(0, 5, 0, 8); log.TabStop = false; layout.Controls.Add(log, 0, 2);
            progress.Dock = DockStyle.Fill; progress.Margin = Padding.Empty; progress.Style = ProgressBarStyle.Continuous; layout.Controls.Add(progress, 0, 3); card.Controls.Add(layout); return card;
        }
        /// <summary>
        /// Shrinks the window only if it comes within 28 pixels of the working area in either
        /// direction, then centres it. For example, a 728-pixel-high working area and an
        /// 800-pixel-high window give a height of 700 and a top of area.Top + 14. A 1080 width fits
        /// a 1366-wide area and is left unchanged.
        /// </summary>
        void FitWorkingArea() { Rectangle area = Screen.FromControl(this).WorkingArea; if (Width > area.Width - 28 || Height > area.Height - 28) { Size = new Size(Math.Min(Width, area.Width - 28), Math.Min(Height, area.Height - 28)); Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2); } }
        /// <summary>
        /// Options is read at click time, so the installer receives whatever mode and checkbox
        /// state are showing at that moment.
        /// </summary>
        InstallOptions Options() => new InstallOptions { PromptMode = stable.Checked ? "stable" : "open", Claude = claude.Checked };
        /// <summary>
        /// Every input and the close caption button follow busy. Deploy additionally needs
        /// IsPackageReady and restore needs CanRestore. The pill text tracks package readiness, not
        /// the outcome of the last action.
        /// </summary>
        void RefreshUi() { activate.Enabled = resume.Enabled = key.Enabled = open.Enabled = stable.Enabled = claude.Enabled = launch.Enabled = installHelp.Enabled = !busy; deploy.Enabled = !busy && installer.IsPackageReady; restore.Enabled = !busy && installer.CanRestore; CloseAction.Enabled = !busy; state.Text = installer.IsPackageReady ? "●  设备已连接" : "○  待激活"; UseWaitCursor = busy; }
        /// <summary>
        /// An error result only changes the title colour to Danger. Each call appends a timestamped
        /// title and message, followed by a blank line, to the log.
        /// </summary>
        void SetResult(string title, string message, bool error = false) { status.Text = title; status.ForeColor = error ? UiTheme.Danger : UiTheme.Ink; detail.Text = message; resultDetails = message; log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "   " + title + "\r\n" + message + "\r\n\r\n"); }
        async Task Operation(string title, Func<Task> work) {
            // A second request while busy returns without any message. Progress resets to 0 and is
            // set to 100 only when the work finishes without throwing. On failure it stays at the
            // last reported value, at most 99. The finally block clears busy and refreshes the
            // controls even after an exception.
            if (busy) return; busy = true; progress.Value = 0; SetResult(title, "请稍候，不要关闭窗口。"); RefreshUi(); try { await work(); progress.Value = 100; } catch (Exception ex) {
                // The base exception message comes first. Guidance from InstallationHelp.Explain
                // is appended after a blank line only when it is not blank.
                string message = ex.GetBaseException().Message; string guidance = InstallationHelp.Explain(ex); if (!string.IsNullOrWhiteSpace(guidance)) message += "\r\n\r\n" + guidance;
                SetResult("操作未完成", message, true); AppDialog.Alert(this, "操作未完成", message, "知道了", DialogTone.Error);
            } finally { busy = false; RefreshUi(); }
        }
        /// <summary>
        /// Called only after a successful activate or resume. It shows the first 12 characters of
        /// DeviceId and puts the full PackageVersion in a tooltip.
        /// </summary>
        void UpdateVersion() { version.Text = installer.UserStatus + "  ·  本机 " + installer.DeviceId.Substring(0, 12) + "  ·  已获取发布信息"; tooltips.SetToolTip(version, installer.PackageVersion); }
        async Task ActivateDevice() {
            // Only an empty or whitespace code is rejected here. The prefix in the hint is not
            // checked locally.
            if (string.IsNullOrWhiteSpace(key.Text)) { SetResult("请填写激活码", "激活码以 CX- 开头。", true); key.Focus(); return; }
            // The text is captured before the await. The box is cleared only after ActivateAsync
            // succeeds, so a failed attempt leaves the code in place for a retry.
            string submitted = key.Text; await Operation("正在绑定设备", async () => { string result = await installer.ActivateAsync(submitted); key.Clear(); UpdateVersion(); SetResult("设备激活成功", result, false); });
        }
        /// <summary>
        /// A false result from ResumeAsync is not treated as an error. It ends with a neutral
        /// prompt to enter an activation code.
        /// </summary>
        async Task Resume(bool automatic) => await Operation("正在恢复设备状态", async () => { if (await installer.ResumeAsync()) { UpdateVersion(); SetResult("设备状态已恢复", "可直接下载部署；每次部署前都会重新核对设备状态。", false); } else SetResult(automatic ? "欢迎使用配置中心" : "未找到设备凭据", "输入激活码完成首次绑定。", false); });
        /// <summary>
        /// The callback may be invoked off the UI thread, so updates are posted with BeginInvoke.
        /// IsDisposed is checked again inside the posted delegate. An InvalidOperationException
        /// from a handle lost between the check and the post is ignored. Values are clamped to
        /// 0..99, so 120 shows 99 and -5 shows 0, leaving 100 for Operation alone.
        /// </summary>
        Action<int, string> Reporter() => (n, message) => { if (IsHandleCreated && !IsDisposed) try { BeginInvoke(new Action(() => { if (IsDisposed) return; progress.Value = Math.Max(0, Math.Min(99, n)); detail.Text = message; })); } catch (InvalidOperationException) { } };
        async Task Deploy() {
            // The guard repeats the button enablement for calls that arrive while disabled. The
            // options are taken once, so the preview the user confirms and the apply that follows
            // use the same values.
            if (busy || !installer.IsPackageReady) return; InstallOptions options = Options(); if (!AppDialog.Confirm(this, "确认下载并部署", installer.Preview(options), "确认部署", "暂不部署", DialogTone.Neutral)) return; bool completed = false;
            await Operation("正在下载并部署", async () => { SetResult("部署完成", await installer.ApplyAsync(options, Reporter()), false); completed = true; });
            // The restart offer appears only when ApplyAsync returned inside Operation, which is
            // what sets completed. Accepting it launches with restart set to true.
            if (completed && AppDialog.Confirm(this, "配置部署完成", "资源包已校验并部署，原配置已自动备份。\r\n\r\n自动寻找本机的 ChatGPT / Codex 桌面客户端。未运行时直接启动，已运行时先正常退出再启动。\r\n\r\n请先保存当前工作，程序不会强制结束会话。", "启动 / 重启", "稍后处理", DialogTone.Success)) await LaunchChatGpt(true);
        }
        async Task Restore() {
            if (busy || !installer.CanRestore) return;
            if (!AppDialog.Confirm(this, "确认还原配置", "将恢复最近一次部署前的文件和配置。\r\n\r\n当前文件会先另存一份备份，便于追溯。还原完成后需重启 Codex。", "确认还原", "保留当前配置", DialogTone.Warning)) return;
            await Operation("正在还原配置", async () => {
                // The loop retries until the restore succeeds or an exception leaves it, so
                // several rounds of releasing busy files are possible.
                while (true) {
                    try {
                        string message = await installer.RestoreLatestAsync(Reporter());
                        SetResult("还原完成", message, false);
                        AppDialog.Alert(this, "配置已还原", message, "知道了", DialogTone.Success);
                        break;
                    } catch (RestoreFileBusyException error) {
                        // Declining rethrows the same exception, so Operation reports it as a
                        // failed restore.
                        if (!AppDialog.Confirm(this, "文件仍被占用", error.Message + "\r\n\r\n关闭所列占用程序后，继续还原？",
                                "关闭占用并继续", "取消还原", DialogTone.Warning)) throw;
                        // Releasing the file users runs on the thread pool. The next loop pass
                        // then retries RestoreLatestAsync from the start.
                        await Task.Run(() => RestoreFileUse.Release(error));
                    }
                }
            });
        }
        /// <summary>
        /// Target discovery runs on the thread pool. Only ClientNotFoundException leads to a file
        /// picker restricted to known executables and shortcuts. Declining or cancelling sets a
        /// neutral result and returns normally, so Operation treats it as completed. Any other
        /// discovery or launch exception goes to Operation's error path.
        /// </summary>
        async Task LaunchChatGpt(bool restart) => await Operation(restart ? "正在定位并重启 ChatGPT" : "正在寻找 ChatGPT", async () => { DesktopClientTarget target; try { target = await Task.Run(CodexClientRestarter.FindTarget); } catch (ClientNotFoundException error) { if (!AppDialog.Confirm(this, "选择 ChatGPT 启动文件", error.Message, "选择文件", "暂不启动", DialogTone.Neutral)) { SetResult("尚未启动", "未修改当前客户端状态。", false); return; } using (OpenFileDialog picker = new OpenFileDialog { Title = "选择已安装的 ChatGPT / Codex", Filter = "客户端程序或快捷方式|ChatGPT.exe;Codex.exe;codex-x.exe;codex-plus-plus.exe;*.lnk|程序文件|*.exe|快捷方式|*.lnk", CheckFileExists = true, Multiselect = false }) { if (picker.ShowDialog(this) != DialogResult.OK) { SetResult("尚未启动", "已取消选择启动文件。", false); return; } target = CodexClientRestarter.SelectedFile(picker.FileName); } } string result = await CodexClientRestarter.LaunchTargetAsync(target, restart); SetResult("客户端启动处理完成", result, false); });
        async Task ShowInstallationHelp() => await Operation("正在读取安装环境", async () => {
            // The environment summary is gathered on the thread pool so the window keeps painting
            // while it runs.
            string summary = await Task.Run(InstallationHelp.EnvironmentSummary);
            SetResult("安装环境检查完成", "仅读取系统状态，没有更改实时保护或防火墙。", false);
            AppDialog.Alert(this, "安装与拦截排查", summary, "知道了");
        });
        /// <summary>
        /// The ToolTip is created without a component container, so it is disposed here explicitly
        /// before base disposal.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) tooltips.Dispose(); base.Dispose(disposing); }
    }
}
