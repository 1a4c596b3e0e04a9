/*
 * Turns installation failures into user-facing advice and gathers a read-only report on security
 * software, Defender real-time protection and firewall profiles. Explain searches an exception
 * chain. EnvironmentSummary runs WMI queries and registry reads, each through Read, so one failing
 * probe becomes text on its own line instead of aborting the whole report.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Net;
using Microsoft.Win32;

namespace OnlineProfileManager
{
    internal static class InstallationHelp
    {
        internal static string Explain(Exception error)
        {
            // Walks from the outer exception inward and returns advice for the first match; null
            // means no known cause was found.
            for (var ex = error; ex != null; ex = ex.InnerException)
            {
                if (ex is Win32Exception win32 && (win32.NativeErrorCode == 225 || win32.NativeErrorCode == 226))
                    return "Windows 明确报告该文件被识别为威胁并已阻止。请在 Windows 安全中心的“保护历史记录”中查看详情，确认来源可信后再处理；不建议直接关闭实时保护。";
                if (ex is UnauthorizedAccessException)
                    return "访问被拒绝。权限不足、文件只读或被其它程序锁定都会导致这一结果，单凭此项不足以认定是安全软件拦截。请关闭正在使用配置目录的程序后重试，或点击“安装帮助”查看安全软件状态。";
                // ProtocolError means the server did answer with an HTTP error, so only transport
                // failures such as name resolution, TLS or timeouts get the network advice.
                if (ex is WebException web && web.Status != WebExceptionStatus.ProtocolError)
                    return "无法与配置中心建立 HTTPS 连接或连接超时。请检查网络和代理设置，并确认防火墙或安全软件允许本程序访问 codex.cynorix.vip 的 HTTPS（443 端口）。";
            }
            return null;
        }

        internal static string EnvironmentSummary()
        {
            var lines = new List<string>();
            lines.Add("已登记的安全软件：" + Read(() => string.Join("、", Query(@"root\SecurityCenter2", "SELECT displayName FROM AntiVirusProduct").Select(o => o["displayName"] as string).Where(n => !string.IsNullOrWhiteSpace(n)).DefaultIfEmpty("未登记"))));
            // Only a value that is exactly boolean true counts as on. With several results the
            // first is used; with none, a not-read placeholder is shown.
            lines.Add("Microsoft Defender 实时保护：" + Read(() => Query(@"root\Microsoft\Windows\Defender", "SELECT RealTimeProtectionEnabled FROM MSFT_MpComputerStatus").Select(o => true.Equals(o["RealTimeProtectionEnabled"]) ? "已开启" : "已关闭").DefaultIfEmpty("未读取到").First()));
            foreach (var profile in new[] { Tuple.Create("DomainProfile", "域"), Tuple.Create("StandardProfile", "专用"), Tuple.Create("PublicProfile", "公用") })
                lines.Add("Windows 防火墙（" + profile.Item2 + "网络）：" + Read(() => {
                    object value = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + profile.Item1, "EnableFirewall", null);
                    // A missing key or value gives null; a value of 1 means on, and any other
                    // value means off.
                    return value == null ? "未读取到" : 1.Equals(value) ? "已开启" : "已关闭";
                }));
            lines.Add("");
            lines.Add("以上仅为只读检查。若操作提示被拦截，请在对应安全软件的日志中确认后再添加信任，不建议关闭实时保护或防火墙。");
            return string.Join("\r\n", lines);
        }

        private static List<ManagementBaseObject> Query(string scope, string query)
        {
            using (var searcher = new ManagementObjectSearcher(scope, query)) return searcher.Get().Cast<ManagementBaseObject>().ToList();
        }

        private static string Read(Func<string> read)
        {
            try { return read(); }
            catch (Exception ex) { return "无法读取（" + ex.GetType().Name + (string.IsNullOrWhiteSpace(ex.Message) ? "" : "：" + ex.Message) + "）"; }
        }
    }
}
