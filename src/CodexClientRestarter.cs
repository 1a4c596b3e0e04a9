/*
 * Finds installed or running ChatGPT / Codex desktop clients and starts, restarts or refocuses one
 * of them. Discover merges several sources in a fixed priority order: running windowed processes,
 * packaged Windows apps read through a PowerShell query, App Paths registry keys, common install
 * folders and Start menu or desktop shortcuts. It drops duplicates by AppId or path, and
 * FindTarget takes the first entry left. Launch gracefully closes matching windows when
 * restarting. It then activates a packaged app by its AppId or shell-executes the file, and polls
 * for the new window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml;
using Microsoft.Win32;

namespace OnlineProfileManager
{
    internal static partial class CodexClientRestarter
    {
        // 桌面客户端的程序名：官方“ChatGPT”/“Codex”与社区同名程序，要求名称全等。
        private static readonly string[] DesktopNames = new[] { "ChatGPT", "Codex", "codex-x", "codex-plus-plus" };
        /// <summary>
        /// Win32 calls used by BringToFront to restore a minimized client window and give it focus.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int command);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
        /// <summary>
        /// COM interface for package activation. Its three methods must stay in this order, because
        /// COM calls them by vtable slot and not by name.
        /// </summary>
        [ComImport, Guid("2e941141-7f97-4756-ba1d-9decde894a3d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IApplicationActivationManager
        {
            [PreserveSig] int ActivateApplication([MarshalAs(UnmanagedType.LPWStr)] string appId, [MarshalAs(UnmanagedType.LPWStr)] string arguments, int options, out uint processId);
            [PreserveSig] int ActivateForFile(IntPtr appId, IntPtr itemArray, IntPtr verb, out uint processId);
            [PreserveSig] int ActivateForProtocol(IntPtr appId, IntPtr itemArray, out uint processId);
        }
        /// <summary>
        /// Creatable COM class behind the interface above. Launch casts a new instance to
        /// IApplicationActivationManager.
        /// </summary>
        [ComImport, Guid("45BA127D-10A8-46EA-8AB7-56EA9078943C")]
        private class ApplicationActivationManager { }
        internal static bool IsDesktopName(string name) { return DesktopNames.Any(n => n.Equals(name, StringComparison.OrdinalIgnoreCase)); }
        internal static bool IsSupportedExecutable(string path) { return !string.IsNullOrWhiteSpace(path) && IsDesktopName(Path.GetFileNameWithoutExtension(path)); }
        /// <summary>
        /// Compares two paths after full-path normalization, ignoring case. Empty input or a path
        /// that GetFullPath rejects with ArgumentException counts as no match.
        /// </summary>
        internal static bool SameExecutable(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch (ArgumentException) { return false; }
        }
        private sealed class PackageRecord
        {
            public string Name { get; set; }
            public string Family { get; set; }
            public string Location { get; set; }
            public string Manifest { get; set; }
        }
        /// <summary>
        /// Turns the JSON array from RegisteredPackages into targets. The existence check is passed
        /// in, and RegisteredPackages supplies File.Exists. Empty or whitespace text gives an empty
        /// list.
        /// </summary>
        internal static List<DesktopClientTarget> ParsePackages(string text, Func<string, bool> exists)
        {
            var result = new List<DesktopClientTarget>();
            if (string.IsNullOrWhiteSpace(text)) return result;
            // A JSON null deserializes to null and becomes an empty array. The 1 MB cap limits the
            // size of input the serializer will accept.
            PackageRecord[] records = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 }.Deserialize<PackageRecord[]>(text) ?? new PackageRecord[0];
            foreach (PackageRecord record in records)
            {
                if (record == null || !new[] { "OpenAI.Codex", "OpenAI.ChatGPT", "OpenAI.ChatGPT-Desktop" }.Contains(record.Name, StringComparer.OrdinalIgnoreCase)) continue;
                if (string.IsNullOrWhiteSpace(record.Family) || string.IsNullOrWhiteSpace(record.Location) || string.IsNullOrWhiteSpace(record.Manifest)) continue;
                var document = new XmlDocument { XmlResolver = null };
                // DTDs are prohibited, no resolver is set and documents are capped at 1 MB, so no
                // external entities are fetched. A malformed manifest throws XmlException, which
                // RegisteredPackages turns into an empty result.
                using (var input = new StringReader(record.Manifest)) using (var reader = XmlReader.Create(input, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1024 * 1024 })) document.Load(reader);
                // local-name() matches the elements whatever namespace the manifest declares.
                foreach (XmlNode node in document.SelectNodes("/*[local-name()='Package']/*[local-name()='Applications']/*[local-name()='Application']"))
                {
                    string relative = node.Attributes?["Executable"]?.Value, id = node.Attributes?["Id"]?.Value;
                    if (string.IsNullOrWhiteSpace(relative) || string.IsNullOrWhiteSpace(id)) continue;
                    // Normalizes the install folder with exactly one trailing separator, so the
                    // prefix test below cannot match a sibling folder. For example, Location
                    // C:\Apps\Pkg and relative app/Codex.exe give C:\Apps\Pkg\app\Codex.exe, which
                    // passes. A relative ..\x\Codex.exe resolves outside the root and is skipped.
                    string root = Path.GetFullPath(record.Location).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    string exe = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
                    // 双条件：来自包注册（身份/应用 ID），且目录与名称双重属实；任一不成立都不进显式目标表。
                    if (!exe.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !IsSupportedExecutable(exe) || !exists(exe)) continue;
                    // The AppId has the form PackageFamilyName!ApplicationId, which
                    // ActivateApplication accepts. Only a file named ChatGPT is labelled ChatGPT,
                    // and every other accepted name is labelled Codex.
                    result.Add(new DesktopClientTarget { DisplayName = Path.GetFileNameWithoutExtension(exe).Equals("ChatGPT", StringComparison.OrdinalIgnoreCase) ? "ChatGPT" : "Codex", Executable = exe, AppId = record.Family + "!" + id, Source = "Windows 应用注册" });
                }
            }
            return result;
        }
        /// <summary>
        /// Runs the query through the system Windows PowerShell. A missing PowerShell, a timeout, a
        /// non-zero exit or any of the caught exceptions yields an empty list, so discovery falls
        /// back to the other sources.
        /// </summary>
        private static List<DesktopClientTarget> RegisteredPackages()
        {
            try
            {
                string powerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
                if (!File.Exists(powerShell)) return new List<DesktopClientTarget>();
                // 只读查询 OpenAI 包及清单；用 Base64 参数避免命令行转义伪造包坐标或清单内容。
                string query = "$ErrorActionPreference='Stop';$ProgressPreference='SilentlyContinue';[Console]::OutputEncoding=New-Object System.Text.UTF8Encoding($false);$items=@(Get-AppxPackage -Name '*OpenAI*' | Where-Object {$_.Name -in @('OpenAI.Codex','OpenAI.ChatGPT','OpenAI.ChatGPT-Desktop')} | ForEach-Object { $m=Get-AppxPackageManifest -Package $_.PackageFullName; [pscustomobject]@{Name=$_.Name;Family=$_.PackageFamilyName;Location=$_.InstallLocation;Manifest=$m.OuterXml} });ConvertTo-Json -InputObject $items -Depth 4 -Compress";
                // -EncodedCommand expects Base64 of UTF-16LE text, which is why Encoding.Unicode
                // is used.
                string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(query));
                using (var process = Process.Start(new ProcessStartInfo { FileName = powerShell, Arguments = "-NoLogo -NoProfile -NonInteractive -EncodedCommand " + encoded, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 }))
                {
                    // Both pipes are drained asynchronously so that a full stderr buffer cannot
                    // block the child process before WaitForExit returns.
                    var output = process.StandardOutput.ReadToEndAsync(); process.StandardError.ReadToEndAsync();
                    // Waits up to 10 seconds, then kills the process, ignoring the case where it
                    // has already exited.
                    if (!process.WaitForExit(10000)) { try { process.Kill(); } catch (InvalidOperationException) { } return new List<DesktopClientTarget>(); }
                    if (process.ExitCode != 0) return new List<DesktopClientTarget>();
                    // PowerShell sets the output encoding to UTF-8 without BOM, but any leading
                    // BOM is trimmed anyway before parsing. Wrapping the results in @() with
                    // -InputObject keeps a single package as a one-element array.
                    return ParsePackages(output.GetAwaiter().GetResult().Trim().TrimStart('\uFEFF'), File.Exists);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is Win32Exception || ex is SecurityException || ex is ArgumentException || ex is XmlException) { return new List<DesktopClientTarget>(); }
        }
        /// <summary>
        /// Collects paths only for client processes that have a main window. Processes whose module
        /// path cannot be read throw Win32Exception or InvalidOperationException, and those are
        /// skipped.
        /// </summary>
        private static List<string> RunningExecutables()
        {
            var paths = new List<string>();
            foreach (string name in DesktopNames)
            {
                foreach (var process in Process.GetProcessesByName(name))
                {
                    using (process)
                    {
                        try
                        {
                            if (process.MainWindowHandle == IntPtr.Zero) continue;
                            string path = process.MainModule?.FileName;
                            if (path != null && File.Exists(path)) paths.Add(path);
                        }
                        catch (Win32Exception) { }
                        catch (InvalidOperationException) { }
                    }
                }
            }
            return paths;
        }
        /// <summary>
        /// Checks the App Paths default value under the user and machine hives, in both the 64-bit
        /// and 32-bit views. Surrounding quotes are trimmed, and a target is yielded only for an
        /// existing file with a supported name. The same file can therefore appear several times
        /// until Discover removes duplicates.
        /// </summary>
        private static IEnumerable<DesktopClientTarget> AppPaths()
        {
            foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            {
                foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    foreach (string name in DesktopNames)
                    {
                        string path = null;
                        try { using (var parent = RegistryKey.OpenBaseKey(hive, view)) using (var key = parent.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + name + ".exe")) path = (key?.GetValue(null) as string)?.Trim().Trim('"'); }
                        catch (SecurityException) { }
                        catch (UnauthorizedAccessException) { }
                        if (IsSupportedExecutable(path) && File.Exists(path)) yield return new DesktopClientTarget { DisplayName = name, Executable = path, Source = "App Paths 注册" };
                    }
                }
            }
        }
        /// <summary>
        /// Probes each root and vendor folder for a client exe directly inside it. It then probes
        /// app-* version subfolders, newest first.
        /// </summary>
        private static IEnumerable<DesktopClientTarget> KnownLocations()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string[] roots = { Path.Combine(local, "Programs"), local, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) };
            foreach (string root in roots.Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                foreach (string vendor in new[] { "ChatGPT", "Codex", "Codex-X", "Codex++" })
                {
                    string folder = Path.Combine(root, vendor);
                    foreach (string name in DesktopNames) { string file = Path.Combine(folder, name + ".exe"); if (File.Exists(file)) yield return new DesktopClientTarget { DisplayName = name, Executable = file, Source = "常见安装目录" }; }
                    string[] versions = new string[0];
                    // Sorts versions parsed from the text after "app-" in descending order. For
                    // example, app-1.10.0 comes before app-1.9.0, and a folder whose suffix does
                    // not parse yields null and sorts after every parsed version. Ties fall back
                    // to the folder name in descending order.
                    try { if (Directory.Exists(folder)) versions = Directory.GetDirectories(folder, "app-*", SearchOption.TopDirectoryOnly).OrderByDescending(x => { Version number; return Version.TryParse(Path.GetFileName(x).Substring(4), out number) ? number : null; }).ThenByDescending(x => x, StringComparer.OrdinalIgnoreCase).ToArray(); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                    foreach (string version in versions) foreach (string name in DesktopNames) { string file = Path.Combine(version, name + ".exe"); if (File.Exists(file)) yield return new DesktopClientTarget { DisplayName = name, Executable = file, Source = "版本安装目录" }; }
                }
            }
        }
        /// <summary>
        /// Returns candidates in priority order, and FindTarget uses the first one.
        /// </summary>
        internal static List<DesktopClientTarget> Discover()
        {
            var registered = RegisteredPackages();
            var candidates = new List<DesktopClientTarget>();
            foreach (string path in RunningExecutables())
            {
                // A running exe that matches a registered package reuses that record. It then
                // keeps the package AppId and is launched by activation rather than by path.
                var known = registered.FirstOrDefault(p => SameExecutable(p.Executable, path));
                candidates.Add(known ?? new DesktopClientTarget { DisplayName = Path.GetFileNameWithoutExtension(path), Executable = path, Source = "正在运行的桌面程序" });
            }
            candidates.AddRange(registered);
            candidates.AddRange(AppPaths());
            candidates.AddRange(KnownLocations());
            candidates.AddRange(StartMenuShortcuts());
            var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keeps the first candidate for each AppId, or each path when there is no AppId. A
            // running package therefore suppresses its own later registered entry.
            return candidates.Where(c => unique.Add(c.AppId ?? c.Executable)).ToList();
        }
        /// <summary>
        /// Yields .lnk files whose names are client names. Executable holds the shortcut path
        /// itself.
        /// </summary>
        private static IEnumerable<DesktopClientTarget> StartMenuShortcuts()
        {
            foreach (var root in new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms, Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory })
            {
                string folder = Environment.GetFolderPath(root);
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) continue;
                // Walks the folders with an explicit stack instead of recursion. A folder that
                // throws IOException or UnauthorizedAccessException is skipped without stopping
                // the walk.
                var shortcuts = new List<string>(); var pending = new Stack<string>(); pending.Push(folder);
                while (pending.Count > 0)
                {
                    string current = pending.Pop();
                    try
                    {
                        shortcuts.AddRange(Directory.GetFiles(current, "*.lnk", SearchOption.TopDirectoryOnly)
                            .Where(path => IsDesktopName(Path.GetFileNameWithoutExtension(path))));
                        // 桌面目录只读当前层；开始菜单目录可递归（程序组内的快捷方式）。
                        if (root == Environment.SpecialFolder.Programs || root == Environment.SpecialFolder.CommonPrograms)
                        {
                            // Reparse points such as junctions are not followed, which keeps the
                            // walk from looping or leaving the Start menu tree.
                            foreach (string child in Directory.GetDirectories(current))
                                if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0) pending.Push(child);
                        }
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                foreach (string shortcut in shortcuts) yield return new DesktopClientTarget { DisplayName = Path.GetFileNameWithoutExtension(shortcut), Executable = shortcut, Source = "开始菜单 / 桌面快捷方式" };
            }
        }
        internal static DesktopClientTarget FindTarget()
        {
            // Throws ClientNotFoundException when no source finds a client.
            return Discover().FirstOrDefault() ?? throw new ClientNotFoundException();
        }
        internal static string FindExecutable()
        {
            return FindTarget().Executable;
        }
        /// <summary>
        /// Accepts any existing .lnk, or an .exe with a supported client name. The path is made
        /// absolute first, so a relative choice resolves against the current directory.
        /// </summary>
        internal static DesktopClientTarget SelectedFile(string path)
        {
            path = Path.GetFullPath(path);
            if (!File.Exists(path)) throw new FileNotFoundException("选择的启动文件不存在。", path);
            string extension = Path.GetExtension(path);
            if (!extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase) &&
                (!extension.Equals(".exe", StringComparison.OrdinalIgnoreCase) || !IsSupportedExecutable(path)))
                throw new InvalidOperationException("请选择 ChatGPT.exe、Codex.exe 或相应启动快捷方式。");
            return new DesktopClientTarget { DisplayName = Path.GetFileNameWithoutExtension(path), Executable = path, Source = "手动选择" };
        }
        /// <summary>
        /// Each entry point runs discovery and launching on a thread-pool task, because Launch
        /// blocks for waits and polling.
        /// </summary>
        internal static Task<string> RestartAsync()
        {
            return Task.Run(() => Launch(FindTarget(), true));
        }
        internal static Task<string> StartAsync()
        {
            return Task.Run(() => Launch(FindTarget(), false));
        }
        internal static Task<string> LaunchTargetAsync(DesktopClientTarget target, bool restart)
        {
            return Task.Run(() => Launch(target, restart));
        }
        internal static Task<string> StartSelectedAsync(string path)
        {
            return Task.Run(() => Launch(SelectedFile(path), false));
        }
        /// <summary>
        /// Returns windowed processes whose main module path equals the target exe. The caller owns
        /// and must dispose the returned processes, while rejected ones are disposed here.
        /// Shortcuts and empty paths give an empty list.
        /// </summary>
        private static List<Process> DesktopProcesses(DesktopClientTarget target)
        {
            var result = new List<Process>();
            if (string.IsNullOrWhiteSpace(target.Executable) || !Path.GetExtension(target.Executable).Equals(".exe", StringComparison.OrdinalIgnoreCase)) return result;
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(target.Executable)))
            {
                bool keep = false;
                try { keep = process.MainWindowHandle != IntPtr.Zero && SameExecutable(process.MainModule?.FileName, target.Executable); if (keep) result.Add(process); }
                catch (Win32Exception) { } catch (InvalidOperationException) { } finally { if (!keep) process.Dispose(); }
            }
            return result;
        }
        /// <summary>
        /// A minimized window is shown again before it is brought to the foreground. A process with
        /// no main window is left alone.
        /// </summary>
        private static void BringToFront(Process process)
        {
            IntPtr hwnd = process.MainWindowHandle;
            if (hwnd == IntPtr.Zero) return;
            if (IsIconic(hwnd)) ShowWindow(hwnd, 9);
            SetForegroundWindow(hwnd);
        }
        /// <summary>
        /// Returns a status message for the UI and throws InvalidOperationException when it cannot
        /// close or detect the client. The processes found at the start are always disposed in the
        /// outer finally.
        /// </summary>
        private static string Launch(DesktopClientTarget target, bool restart)
        {
            // closedWindow is fixed before launching, so the final message says "restart" only
            // when existing windows were closed.
            var before = DesktopProcesses(target); bool closedWindow = restart && before.Count > 0;
            try
            {
                if (!restart && before.Count > 0) { BringToFront(before[0]); return "ChatGPT / Codex 已在运行，已尝试唤回窗口。"; }
                if (restart)
                {
                    foreach (var process in before)
                    {
                        if (process.HasExited) continue;
                        // 仅请求窗口正常关闭并等候最长 8 秒，不强制结束进程。
                        if (!process.CloseMainWindow() || !process.WaitForExit(8000))
                            throw new InvalidOperationException("ChatGPT / Codex 仍在运行，可能有未保存内容或驻留托盘。请保存工作并从托盘退出后，再点击“启动 ChatGPT”。程序不会强制结束你的会话。");
                    }
                }
                if (!string.IsNullOrWhiteSpace(target.AppId))
                {
                    var manager = (IApplicationActivationManager)new ApplicationActivationManager();
                    // A negative HRESULT is a failure and is rethrown as an exception. The COM
                    // object is released even when activation fails.
                    try { int hr = manager.ActivateApplication(target.AppId, null, 0, out uint pid); if (hr < 0) Marshal.ThrowExceptionForHR(hr); }
                    finally { if (Marshal.IsComObject(manager)) Marshal.FinalReleaseComObject(manager); }
                }
                else
                {
                    // Shell execution lets .lnk and .exe files start the same way. The working
                    // directory is the file's own folder.
                    var startInfo = new ProcessStartInfo { FileName = target.Executable, WorkingDirectory = Path.GetDirectoryName(target.Executable), UseShellExecute = true };
                    using (Process.Start(startInfo)) { }
                }
                // A shortcut's process cannot be matched by path, so no polling is done for it.
                if (Path.GetExtension(target.Executable ?? "").Equals(".lnk", StringComparison.OrdinalIgnoreCase))
                    return "已通过你选择的快捷方式发起启动，请查看 ChatGPT 窗口。";
                // 启动是异步窗口创建；轮询精确的 target.Executable，直到出现客户端窗口或超时。
                for (int attempt = 0; attempt < 60; attempt++)
                {
                    var running = DesktopProcesses(target);
                    try { if (running.Count > 0) { BringToFront(running[0]); return "已找到并" + (closedWindow ? "重新启动" : "启动 / 唤回") + " " + target.DisplayName + "。" + Environment.NewLine + "启动来源：" + target.Source; } }
                    finally { foreach (var process in running) process.Dispose(); }
                    Thread.Sleep(250);
                }
                throw new InvalidOperationException("已向 Windows 提交启动请求，但尚未检测到客户端窗口。请检查是否出现更新或登录提示后再试。");
            }
            finally { foreach (var process in before) process.Dispose(); }
        }
    }
}
