/*
 * Describes one launchable desktop client, and the exception raised when none is found.
 */
using System;
using System.IO;

namespace OnlineProfileManager
{
    internal sealed class DesktopClientTarget
    {
        public string DisplayName { get; set; } = "ChatGPT";
        public string Executable { get; set; }
        public string AppId { get; set; }
        public string Source { get; set; }

        /// <summary>
        /// A non-blank AppId means the Windows app entry; otherwise a .lnk extension, matched
        /// case-insensitively, marks a shortcut, and anything else, null included, counts as a
        /// program file.
        /// </summary>
        internal string LaunchMethod => string.IsNullOrWhiteSpace(AppId)
            ? (Path.GetExtension(Executable ?? "").Equals(".lnk", StringComparison.OrdinalIgnoreCase) ? "启动快捷方式" : "程序文件")
            : "Windows 应用入口";
        /// <summary>
        /// The second line shows AppId when it is set, otherwise Executable.
        /// </summary>
        public override string ToString() => DisplayName + " · " + LaunchMethod + "\r\n" + (AppId ?? Executable);
    }
    internal sealed class ClientNotFoundException : InvalidOperationException
    {
        internal ClientNotFoundException() : base("未自动找到 ChatGPT / Codex 桌面客户端。可选择已安装程序的 ChatGPT.exe、Codex.exe 或启动快捷方式；不需要先运行客户端。") { }
    }
}
