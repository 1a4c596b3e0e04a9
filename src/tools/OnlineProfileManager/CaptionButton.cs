/*
 * A minimize or close glyph button for borderless windows; it is skipped by Tab, and the close
 * variant turns red on hover. Clicking raises Click as usual, and for Minimize it then waits until
 * the form reports Minimized.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace OnlineProfileManager
{
    internal enum CaptionAction { Minimize, Close }
    internal sealed class CaptionButton : Button
    {
        private readonly CaptionAction action;
        internal CaptionButton(CaptionAction action)
        {
            this.action = action; bool close = action == CaptionAction.Close;
            Text = close ? "×" : "—"; AccessibleName = close ? "关闭" : "最小化"; Dock = DockStyle.Fill; Margin = new Padding(0, 6, 0, 6); TabStop = false; Cursor = Cursors.Hand;
            FlatStyle = FlatStyle.Flat; UseVisualStyleBackColor = false; FlatAppearance.BorderSize = 0; Font = UiTheme.Font(close ? 13F : 10F); ForeColor = UiTheme.Muted;
            FlatAppearance.MouseOverBackColor = close ? UiTheme.Danger : UiTheme.Line; FlatAppearance.MouseDownBackColor = close ? Color.FromArgb(200, 80, 80) : UiTheme.Surface;
        }
        // Windows 立即最小化；X11 由窗口管理器异步完成，稍候其确认，使点击返回时窗口状态已更新。
        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e); Form form = FindForm();
            // The wait is bounded at 40 rounds of 25 ms, about one second. DoEvents lets the
            // window-state change arrive, and Close skips the loop entirely.
            for (int i = 0; action == CaptionAction.Minimize && form != null && form.WindowState != FormWindowState.Minimized && i < 40; i++) { Application.DoEvents(); Thread.Sleep(25); }
        }
    }
}
