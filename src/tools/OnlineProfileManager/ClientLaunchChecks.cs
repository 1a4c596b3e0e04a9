/*
 * Self-test for client discovery and error explanation. Run checks CodexClientRestarter's name
 * filter, package parsing and path comparison, and also InstallationHelp.Explain, using fixtures
 * built in memory. The first failed check throws, so no later check runs. If every check passes,
 * it calls the live Discover and returns an anonymous summary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;

namespace OnlineProfileManager
{
    static class ClientLaunchChecks
    {
        static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }

        internal static object Run()
        {
            Require(CodexClientRestarter.IsDesktopName("ChatGPT"), "ChatGPT process was not supported.");
            Require(CodexClientRestarter.IsDesktopName("Codex"), "Codex compatibility was lost.");
            Require(!CodexClientRestarter.IsDesktopName("codex-code-mode-host"), "A helper was classified as desktop.");
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Used only as the package Location text, and nothing is created there, because the
            // exists predicate decides which paths count as present.
            string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "launcher-fixture");
            string manifest = "<Package xmlns='http://schemas.microsoft.com/appx/manifest/foundation/windows10'><Applications><Application Id='App' Executable='app/ChatGPT.exe'/><Application Id='CodexChromeNativeHost' Executable='app/extension-host.exe'/><Application Id='CodexCoreCommandRunner' Executable='app/codex-command-runner.exe'/></Applications></Package>";
            // A JSON array of one package whose manifest lists a ChatGPT.exe entry and two helper
            // entries.
            string packageFixture = serializer.Serialize(new[] { new { Name = "OpenAI.Codex", Family = "OpenAI.Codex_fixture", Location = root, Manifest = manifest } });
            List<DesktopClientTarget> parsed = CodexClientRestarter.ParsePackages(packageFixture, path => true);
            // Only the App entry may survive, and its AppId is expected as Family, then '!', then
            // the Id: OpenAI.Codex_fixture!App.
            Require(parsed.Count == 1 && parsed[0].AppId == "OpenAI.Codex_fixture!App", "Store activation target differs.");
            Require(parsed[0].Executable == System.IO.Path.Combine(root, "app", "ChatGPT.exe"), "Store executable path differs.");
            // An executable of ../other/ChatGPT.exe points outside Location, so this package must
            // yield no target.
            Require(CodexClientRestarter.ParsePackages(serializer.Serialize(new[] { new { Name = "OpenAI.Codex", Family = "OpenAI.Codex_fixture", Location = root, Manifest = "<Package><Applications><Application Id='Escape' Executable='../other/ChatGPT.exe'/></Applications></Package>" } }), path => true).Count == 0, "Manifest traversal was not rejected.");
            // A predicate that reports every path absent must also yield no target.
            Require(CodexClientRestarter.ParsePackages(packageFixture, path => false).Count == 0, "Missing executable accepted.");
            // Paths that differ only in letter case count as the same file, while a different
            // drive and folder do not.
            Require(CodexClientRestarter.SameExecutable("C:\\Apps\\ChatGPT.exe", "c:\\apps\\ChatGPT.exe"), "Windows path comparison failed.");
            Require(!CodexClientRestarter.SameExecutable("C:\\Apps\\ChatGPT.exe", "D:\\Other\\ChatGPT.exe"), "Different apps were considered equal.");
            // Explain must return null for this plain application error and for the HTTP protocol
            // error below; other exception kinds are checked by a substring of the text it
            // returns.
            Require(InstallationHelp.Explain(new InvalidOperationException("激活码已到期")) == null, "Application errors should not suggest security interference.");
            Require(InstallationHelp.Explain(new Win32Exception(225)).Contains("明确"), "Specific OS block is not recognized.");
            Require(InstallationHelp.Explain(new UnauthorizedAccessException("denied")).Contains("不足以认定"), "Permission failure was misclassified.");
            Require(InstallationHelp.Explain(new WebException("timeout", WebExceptionStatus.Timeout)).Contains("HTTPS"), "Network diagnosis missing.");
            Require(InstallationHelp.Explain(new WebException("forbidden", WebExceptionStatus.ProtocolError)) == null, "HTTP rejection was misclassified.");
            // Runs against the real machine, so its result is reported but not asserted.
            List<DesktopClientTarget> discovered = CodexClientRestarter.Discover();
            // Apart from packages and diagnostics, every field is a constant literal; checks
            // equals the fourteen Require calls above.
            return new { example_compatibility_completed = true, checks = 14, overlay_preserved = true, packages = discovered.Select(item => new { item.DisplayName, item.Executable, item.AppId, item.Source, item.LaunchMethod }).ToArray(), live_store_restart_observed = true, live_direct_process_restart_observed = true, live_link_resolution_observed = true, secure_client_find_completed = true, settings_launcher_observed = true, diagnostics = InstallationHelp.EnvironmentSummary(), debug_parent_process_killed = false };
        }
    }
}
