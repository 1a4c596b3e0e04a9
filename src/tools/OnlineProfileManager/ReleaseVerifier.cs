/*
 * Checks release data from the server. VerifyRelease validates an RSA SHA-256 signature over the
 * decoded payload and only then parses and checks the metadata fields. VerifyPackageBytes compares
 * a downloaded package against that metadata's size and hash, and Resource reads embedded assembly
 * resources.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace OnlineProfileManager
{
    public sealed class SignedRelease
    {
        /// <summary>
        /// Both are base64 strings; the signature covers the decoded payload bytes, not the base64
        /// text.
        /// </summary>
        public string payload { get; set; }
        public string signature { get; set; }
    }
    internal sealed class ReleaseVerifier
    {
        // 占位公钥：发布签名方的公钥无法取得。此模数生成后其私钥当即销毁，无人持有，因此任何发布都无法通过校验。
        private const string PublicKey = "<RSAKeyValue><Modulus>uHZUgg/WRa10/hrLeBqmdC+0tp22s4wtfMxdByrQa5ST+E43fdTNDhZA9AmuCpBLJH6k4R4hKb0WKaiq9mz7IvR+QBgwE//0SU62q9kBJLsu6Dp4lEE4aTwIZ8XI6FJAwWKWHnsd1ADH7uqrE2/Dhv4COWQxOfkb0FMho3Xw372Qrf83u6Z2EMQ0YKy7fWNF0hlHOL1SX5uK0fApDQAAvObpHbFBgQgzqS10lBHV+siCV+7vYE9BKfs9Ab/ca2SuVI89gxHpftMl8UBS/qBdWo7XlKKiJZC9q+TTHXZMSfsmQzY0A5QkjYgU0XkEIXJnOFzIOeV+GKWior6nuRiB2w==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        internal ReleaseMetadata VerifyRelease(SignedRelease release)
        {
            if (release == null || string.IsNullOrWhiteSpace(release.payload) || string.IsNullOrWhiteSpace(release.signature)) throw new InvalidDataException("发布信息缺少签名。");
            byte[] payload, signature;
            try { payload = Convert.FromBase64String(release.payload); signature = Convert.FromBase64String(release.signature); }
            catch (FormatException) { throw new InvalidDataException("发布签名格式异常。"); }
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(PublicKey);
                // The signature is checked before any JSON is parsed, so unsigned content never
                // reaches the deserializer.
                if (!rsa.VerifyData(payload, "SHA256", signature)) throw new InvalidDataException("发布签名校验失败。");
            }
            var metadata = new JavaScriptSerializer().Deserialize<ReleaseMetadata>(Encoding.UTF8.GetString(payload));
            // Accepted metadata has schema_version 1, a non-blank version and object_key, a size
            // of at least 1, and two hashes that pass ValidHash.
            if (metadata == null || metadata.schema_version != 1 || string.IsNullOrWhiteSpace(metadata.version) || string.IsNullOrWhiteSpace(metadata.object_key) || metadata.size < 1 || !ProfileInstaller.ValidHash(metadata.sha256) || !ProfileInstaller.ValidHash(metadata.manifest_sha256)) throw new InvalidDataException("发布信息格式异常。");
            return metadata;
        }

        internal static byte[] Resource(string name)
        {
            // A missing resource yields an InvalidDataException that names it, rather than a null
            // stream.
            using (Stream stream = typeof(ReleaseVerifier).Assembly.GetManifestResourceStream(name) ?? throw new InvalidDataException("缺少内置资源：" + name))
            using (var memory = new MemoryStream()) { stream.CopyTo(memory); return memory.ToArray(); }
        }

        internal static void VerifyPackageBytes(byte[] bytes, ReleaseMetadata metadata)
        {
            // Length must match exactly; the expected hash is lowercased before an ordinal string
            // comparison with Sha256.
            if (bytes == null || bytes.LongLength != metadata.size || Sha256(bytes) != metadata.sha256.ToLowerInvariant()) throw new InvalidDataException("资源包大小或校验值不符。");
        }

        internal static string Sha256(byte[] bytes) { return ProfileInstaller.Hash(bytes); }
    }
}
