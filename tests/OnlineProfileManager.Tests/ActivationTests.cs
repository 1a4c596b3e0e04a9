using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace OnlineProfileManager.Tests
{
    public class ActivationTests
    {
        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string CredentialFile => Path.Combine(root, "local", "obtetix", "在线配置部署工具", "device.bin");

        // 在空闲端口启动授权替身，并让安装器经 CODEX_SERVICE_URL 连到它。
        ProfileInstaller AgainstStandIn()
        {
            var free = new TcpListener(IPAddress.Loopback, 0); free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            new Thread(() => LicenseServer.Program.Main(new[] { port.ToString() })) { IsBackground = true }.Start();
            for (int i = 0; i < 50; i++) { try { using (new TcpClient("127.0.0.1", port)) break; } catch (SocketException) { Thread.Sleep(100); } }
            Environment.SetEnvironmentVariable("CODEX_SERVICE_URL", "http://127.0.0.1:" + port);
            return new ProfileInstaller(Path.Combine(root, "home"), Path.Combine(root, "local"), null);
        }

        [Fact]
        public void ActivationIsRefusedByTheStandIn()
        {
            var installer = AgainstStandIn();
            var error = Assert.Throws<InvalidOperationException>(() => installer.ActivateAsync("CX-ANY").GetAwaiter().GetResult());
            Assert.Equal(LicenseServer.Program.Refusal, error.Message);
            Assert.False(installer.IsPackageReady);
            Assert.False(File.Exists(CredentialFile));
        }

        [Fact]
        public async Task ResumeNeedsAStoredCredentialAndIsRefusedByTheStandIn()
        {
            var installer = AgainstStandIn();
            Assert.False(await installer.ResumeAsync());
            var entropy = (byte[])typeof(OnlineService).GetField("Entropy", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Directory.CreateDirectory(Path.GetDirectoryName(CredentialFile));
            File.WriteAllBytes(CredentialFile, ProtectedData.Protect(Encoding.UTF8.GetBytes("stored-credential"), entropy, DataProtectionScope.CurrentUser));
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => installer.ResumeAsync());
            Assert.Equal(LicenseServer.Program.Refusal, error.Message);
            Assert.False(installer.IsPackageReady);
        }

        [Fact]
        public void ReleaseVerifierRejectsUnsignedTamperedAndMismatchedData()
        {
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"schema_version\":1,\"version\":\"1.0\",\"object_key\":\"k\",\"size\":1,\"sha256\":\"" + new string('0', 64) + "\",\"manifest_sha256\":\"" + new string('0', 64) + "\"}"));
            var verifier = new ReleaseVerifier();
            Assert.Equal("发布签名校验失败。", Assert.Throws<InvalidDataException>(() => verifier.VerifyRelease(new SignedRelease { payload = payload, signature = Convert.ToBase64String(new byte[256]) })).Message);
            Assert.Equal("发布签名格式异常。", Assert.Throws<InvalidDataException>(() => verifier.VerifyRelease(new SignedRelease { payload = payload, signature = "!tampered!" })).Message);
            byte[] package = Encoding.UTF8.GetBytes("package");
            var metadata = new ReleaseMetadata { size = package.Length, sha256 = ReleaseVerifier.Sha256(package) };
            ReleaseVerifier.VerifyPackageBytes(package, metadata);
            Assert.Throws<InvalidDataException>(() => ReleaseVerifier.VerifyPackageBytes(Encoding.UTF8.GetBytes("package!"), metadata));
            Assert.Throws<InvalidDataException>(() => ReleaseVerifier.VerifyPackageBytes(Encoding.UTF8.GetBytes("PACKAGE"), metadata));
        }
    }
}
