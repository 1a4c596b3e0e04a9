// 替身（stand-in）：ChatGPT / Codex 桌面客户端是无法取得的宿主程序。此程序只是一个标题为 ChatGPT 的空窗口，
// 构建为 ChatGPT.exe，供“启动 ChatGPT”在文件选择框中选中并启动。
using System;
using System.Windows.Forms;

namespace ChatGPT
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new Form { Text = "ChatGPT", Width = 640, Height = 420, Controls = { new Label { Text = "ChatGPT 桌面客户端替身", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter } } });
        }
    }
}
