using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace OnlineProfileManager.Tests
{
    public class DeploymentTests
    {
        const string Config = "model = \"gpt-5\"\n\n[features]\nweb = true\n";
        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string Home => Path.Combine(root, "home");
        string Codex => Path.Combine(Home, ".codex");
        string Local => Path.Combine(root, "local");

        // 如 LoadOnlinePackage 校验下载后那样，把测试包放进安装器（packageBytes 与 manifest）。
        ProfileInstaller Prepared(string firstPath = null)
        {
            Directory.CreateDirectory(Codex); File.WriteAllText(Path.Combine(Codex, "config.toml"), Config);
            var installer = new ProfileInstaller(Home, Local, Codex);
            var json = new JavaScriptSerializer();
            var manifest = json.Deserialize<PayloadManifest>(Encoding.UTF8.GetString(ReleaseVerifier.Resource("QuasatiaBootstrapManifest.json")));
            if (firstPath != null) manifest.files[0].path = firstPath;
            using (var memory = new MemoryStream())
            {
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    foreach (var file in manifest.files)
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes("# " + file.path + "\n");
                        file.size = bytes.Length; file.sha256 = ProfileInstaller.Hash(bytes);
                        using (var stream = zip.CreateEntry(file.path).Open()) stream.Write(bytes, 0, bytes.Length);
                    }
                    manifest.total_bytes = manifest.files.Sum(f => f.size);
                    using (var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open())) writer.Write(json.Serialize(manifest));
                }
                typeof(ProfileInstaller).GetField("packageBytes", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(installer, memory.ToArray());
            }
            typeof(ProfileInstaller).GetField("manifest", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(installer, manifest);
            return installer;
        }

        [Fact]
        public void DeploysTheChosenModeBehindABackup()
        {
            var installer = Prepared();
            installer.VerifyPayload();
            installer.ApplyCore(new InstallOptions { PromptMode = "stable", Claude = true }, null);
            Assert.True(File.Exists(Path.Combine(Codex, "AGENTS.md")) && File.Exists(Path.Combine(Codex, "prompts", "gptastra.md")) && File.Exists(Path.Combine(Local, "obtetix", "reverse-skill", "RULES.md")));
            Assert.False(File.Exists(Path.Combine(Codex, "prompts", "gpt-6.1-sol.md")));
            string prompt = Path.Combine(Codex, "prompts", "gptastra.md").Replace('\\', '/');
            Assert.Equal("model = \"gpt-5\"\n\nmodel_instructions_file = \"" + prompt + "\"\n[features]\nweb = true\n", File.ReadAllText(Path.Combine(Codex, "config.toml")));
            Assert.Contains("<!-- BEGIN QUASATIA REVERSE-SKILL -->", File.ReadAllText(Path.Combine(Home, ".claude", "CLAUDE.md")));
            Assert.Equal("stable", installer.DeployedPromptMode);
            Assert.Contains("\"status\":\"complete\"", File.ReadAllText(Path.Combine(installer.RestoreSummary.LatestFolder, "journal.json")));
        }

        [Fact]
        public void RestoreReturnsEveryFileToItsStateBeforeTheDeployment()
        {
            var installer = Prepared();
            installer.ApplyCore(new InstallOptions { Claude = true }, null);
            string message = installer.RestoreCore(null);
            Assert.Equal(Config, File.ReadAllText(Path.Combine(Codex, "config.toml")));
            Assert.Equal(new[] { Path.Combine(Codex, "config.toml") }, Directory.GetFileSystemEntries(Codex));
            Assert.False(Directory.Exists(Path.Combine(Home, ".claude")) || Directory.Exists(Path.Combine(Local, "obtetix", "reverse-skill")));
            Assert.True(Directory.Exists(message.Split('\n').Single(l => l.StartsWith("还原前文件备份：")).Substring(8).TrimEnd('\r')));
            Assert.False(installer.CanRestore);
        }

        [Fact]
        public void RestoreStopsAtAFileHeldOpenAndFinishesOnceItIsClosed()
        {
            var installer = Prepared();
            installer.ApplyCore(new InstallOptions(), null);
            string held = Path.Combine(Codex, "AGENTS.md");
            using (new FileStream(held, FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.Equal(held, Assert.Throws<RestoreFileBusyException>(() => installer.RestoreCore(null)).File);
            installer.RestoreCore(null);
            Assert.Equal(Config, File.ReadAllText(Path.Combine(Codex, "config.toml")));
        }

        [Fact]
        public void PackagePathThatClimbsOutIsRefused()
        {
            Assert.Equal("配置包路径异常。", Assert.Throws<InvalidDataException>(() => Prepared("codex/../escape.md").VerifyPayload()).Message);
        }

        [Fact]
        public void TamperedBackupStopsTheRestoreAndChangesNothing()
        {
            var installer = Prepared();
            installer.ApplyCore(new InstallOptions(), null);
            foreach (string backup in Directory.GetFiles(installer.RestoreSummary.LatestFolder, "*.bin", SearchOption.AllDirectories)) File.AppendAllText(backup, "x");
            var before = Directory.GetFiles(root, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllText);
            Assert.Equal("备份校验失败。", Assert.Throws<InvalidDataException>(() => installer.RestoreCore(null)).Message);
            Assert.Equal(before, Directory.GetFiles(root, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllText));
        }

        [Fact]
        public void ConfigMergeKeepsEveryByteButTheOneAssignment()
        {
            string codexHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
            string before = "\uFEFF# 顶部注释\r\nmodel = \"gpt-5\" # 备注\r\nmodel_instructions_file = \"\"\"\r\nold.md\r\n\"\"\"\r\nnotes = '''\r\nmodel_instructions_file = \"inside.md\"\r\n'''\r\n\r\n[profiles.x]\r\nmodel_instructions_file = \"keep.md\"\r\n";
            Assert.Equal(before.Replace("\"\"\"\r\nold.md\r\n\"\"\"", "\"~/.codex/prompts/gptastra.md\""), ConfigMerge.Merge("", before, null, codexHome, "gptastra.md"));
            Assert.Equal(Path.Combine(Home, ".codex", "prompts", "gptastra.md"), ConfigMerge.InstructionsPath("model_instructions_file = \"~/.codex/prompts/gptastra.md\"", Home, Path.Combine(root, "custom")));
        }
    }
}
