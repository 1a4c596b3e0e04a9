using System;
using System.IO;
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
    }
}
