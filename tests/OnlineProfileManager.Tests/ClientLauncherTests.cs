using System;
using System.IO;
using System.Linq;
using Xunit;

namespace OnlineProfileManager.Tests
{
    public class ClientLauncherTests
    {
        [Fact]
        public void SelectedFileAcceptsOnlyExistingClientsAndShortcuts()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            foreach (string name in new[] { "ChatGPT.exe", "ChatGPT.lnk", "notepad.exe" }) File.WriteAllText(Path.Combine(folder, name), "");
            Assert.Equal("程序文件", CodexClientRestarter.SelectedFile(Path.Combine(folder, "ChatGPT.exe")).LaunchMethod);
            Assert.Equal("启动快捷方式", CodexClientRestarter.SelectedFile(Path.Combine(folder, "ChatGPT.lnk")).LaunchMethod);
            Assert.Equal("请选择 ChatGPT.exe、Codex.exe 或相应启动快捷方式。", Assert.Throws<InvalidOperationException>(() => CodexClientRestarter.SelectedFile(Path.Combine(folder, "notepad.exe"))).Message);
            Assert.Throws<FileNotFoundException>(() => CodexClientRestarter.SelectedFile(Path.Combine(folder, "Codex.exe")));
        }

        [Fact]
        public void NewerVersionFolderIsFoundFirst()
        {
            string data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName, before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            foreach (string version in new[] { "app-1.9", "app-1.10" }) File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(data, "ChatGPT", version)).FullName, "ChatGPT.exe"), "");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            try { Assert.Equal(new[] { "app-1.10", "app-1.9" }, CodexClientRestarter.Discover().Where(c => c.Executable.StartsWith(data)).Select(c => Path.GetFileName(Path.GetDirectoryName(c.Executable)))); }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", before); }
        }
    }
}
