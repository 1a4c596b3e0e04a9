/*
 * Base for the tool's windows: no system frame, DPI auto-scaling from a 96-DPI design, the theme
 * font and colors, and a one-pixel Line border painted inside the one-pixel padding.
 */
using System.Drawing;
using System.Windows.Forms;

namespace OnlineProfileManager
{
    internal class BorderlessForm : Form
    {
        internal BorderlessForm()
        {
            FormBorderStyle = FormBorderStyle.None; AutoScaleDimensions = new SizeF(96F, 96F); AutoScaleMode = AutoScaleMode.Dpi; DoubleBuffered = true; ResizeRedraw = true;
            Font = UiTheme.Font(10.5F); BackColor = Color.FromArgb(14, 32, 30); ForeColor = UiTheme.Ink; Icon = BrandAssets.MainIcon; Padding = new Padding(1);
        }
        /// <summary>
        /// Scales a 96-DPI design value to the current DPI; for example, Dpi(10) at 120 DPI is
        /// 12.5.
        /// </summary>
        internal float Dpi(float value) { return value * CurrentAutoScaleDimensions.Width / 96F; }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var pen = new Pen(UiTheme.Line)) e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
    }
}
