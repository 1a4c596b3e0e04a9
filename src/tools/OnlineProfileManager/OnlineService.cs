/*
 * Talks to the configuration service through JSON POSTs, all routed through Send, and every
 * request carries DeviceId. Activate exchanges an activation code for a device credential and
 * stores it encrypted for the current Windows user. Refresh sends that stored credential back, so
 * Activate must have succeeded first. Download streams a release package and reports progress.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace OnlineProfileManager
{
    public sealed class OnlineSession
    {
        /// <summary>
        /// Property names follow the server's JSON keys; license_expires_at stays null when the
        /// reply omits it.
        /// </summary>
        public string credential { get; set; }
        public string download_token { get; set; }
        public long? license_expires_at { get; set; }
        public SignedRelease release { get; set; }
    }
    internal sealed class OnlineService
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("OnlineProfileManager.device");
        private readonly string credentialFile;
        private readonly string service;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1048576 };

        internal OnlineService(string credentialFile)
        {
            this.credentialFile = credentialFile;
            string configured = Environment.GetEnvironmentVariable("CODEX_SERVICE_URL");
            // An environment variable can replace the default address. Trailing slashes are
            // trimmed so that appending a path that starts with / gives a single slash.
            service = (string.IsNullOrWhiteSpace(configured) ? "https://codex.cynorix.vip" : configured).TrimEnd('/');
        }

        /// <summary>
        /// Only checks that the file exists, not that it can be decrypted.
        /// </summary>
        internal bool HasCredential { get { return File.Exists(credentialFile); } }

        internal OnlineSession Activate(string code)
        {
            var session = Post("/api/device/activate", new { code = code.Trim(), device_id = DeviceId() });
            if (string.IsNullOrWhiteSpace(session.credential)) throw new InvalidDataException("服务器未返回设备凭据。");
            Directory.CreateDirectory(Path.GetDirectoryName(credentialFile));
            // CurrentUser scope plus the fixed entropy ties the file to this Windows user; Refresh
            // must unprotect it with the same entropy and scope.
            File.WriteAllBytes(credentialFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(session.credential), Entropy, DataProtectionScope.CurrentUser));
            return session;
        }

        internal OnlineSession Refresh()
        {
            if (!HasCredential) throw new InvalidOperationException("未找到设备凭据，请输入激活码。");
            // Unprotect throws a CryptographicException if the file belongs to another user or has
            // been altered.
            string credential = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(credentialFile), Entropy, DataProtectionScope.CurrentUser));
            return Post("/api/device/refresh", new { credential = credential, device_id = DeviceId() });
        }

        internal byte[] Download(OnlineSession session, ReleaseMetadata metadata, Action<int, string> progress)
        {
            progress?.Invoke(2, "正在下载资源包…");
            using (var response = Send("/api/release/download", new { token = session.download_token, object_key = metadata.object_key, device_id = DeviceId() }))
            using (var stream = response.GetResponseStream())
            using (var memory = new MemoryStream())
            {
                var buffer = new byte[81920]; int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    memory.Write(buffer, 0, read);
                    // Stops as soon as the body exceeds the signed size. A shorter body is
                    // returned as is; exact length and hash are what VerifyPackageBytes compares.
                    if (memory.Length > metadata.size) throw new InvalidDataException("资源包大小超出发布信息。");
                    // Progress runs from 2 to 19. With size 1,000,000 and 500,000 bytes read,
                    // 17*500000/1000000 is 8 in long arithmetic, giving 10. Size is at least 1
                    // when the metadata came from VerifyRelease.
                    progress?.Invoke(2 + (int)(17 * memory.Length / metadata.size), "正在下载资源包…");
                }
                return memory.ToArray();
            }
        }

        /// <summary>
        /// SHA-256 of the machine name, domain and user name joined by newlines, so it stays the
        /// same for one user on one machine and changes if any of these is renamed.
        /// </summary>
        internal static string DeviceId() { return ReleaseVerifier.Sha256(Encoding.UTF8.GetBytes(Environment.MachineName + "\n" + Environment.UserDomainName + "\n" + Environment.UserName)); }

        private OnlineSession Post(string path, object body)
        {
            using (var response = Send(path, body))
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return json.Deserialize<OnlineSession>(reader.ReadToEnd()) ?? throw new InvalidDataException("服务器响应格式异常。");
        }

        // 服务器拒绝时抛出其原话；连接失败的 WebException 原样交给界面提示网络排查。
        private HttpWebResponse Send(string path, object body)
        {
            var request = (HttpWebRequest)WebRequest.Create(service + path);
            // The request allows 30 s for connecting and getting the response, and 60 s for each
            // read or write on the streams. Callers dispose the returned response.
            request.Method = "POST"; request.ContentType = "application/json; charset=utf-8"; request.Timeout = 30000; request.ReadWriteTimeout = 60000;
            byte[] data = Encoding.UTF8.GetBytes(json.Serialize(body));
            try
            {
                using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Status == WebExceptionStatus.ProtocolError && ex.Response != null)
            {
                string message = null;
                using (var reader = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                    try { message = json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(reader.ReadToEnd())?["message"] as string; } catch (Exception) { }
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? "服务器拒绝了请求（HTTP " + (int)((HttpWebResponse)ex.Response).StatusCode + "）。" : message);
            }
        }
    }
}
