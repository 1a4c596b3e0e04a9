// 替身（stand-in）：在线配置中心是无法取得的授权服务器。此程序只在 127.0.0.1 的给定端口上监听，
// 对每一次激活、续期（恢复凭据）和下载都以 HTTP 403 和一条消息拒绝——始终如此，没有任何设置能让它授权。
// 启动：mono stubs/LicenseServer/bin/Debug/net48/LicenseServer.exe <端口>，再令 CODEX_SERVICE_URL=http://127.0.0.1:<端口>
using System;
using System.Net;
using System.Text;

namespace LicenseServer
{
    public static class Program
    {
        public const string Refusal = "本地替身配置中心拒绝授权：激活码无效或设备未获授权。";

        public static int Main(string[] args)
        {
            if (args.Length != 1 || !int.TryParse(args[0], out int port)) { Console.Error.WriteLine("用法：LicenseServer <端口>"); return 2; }
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("替身配置中心已在 http://127.0.0.1:" + port + "/ 监听，拒绝所有请求。");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                byte[] body = Encoding.UTF8.GetBytes("{\"message\":\"" + Refusal + "\"}");
                context.Response.StatusCode = 403; context.Response.ContentType = "application/json; charset=utf-8"; context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
