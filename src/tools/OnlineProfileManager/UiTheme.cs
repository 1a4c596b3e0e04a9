/*
 * Shared look for the forms: a fixed dark palette, a font factory, themed labels, a pass that
 * scales fixed table rows and columns to the window DPI, and a drag handler for windows without a
 * title bar.
 */
using System.Drawing;
using System.Windows.Forms;

namespace OnlineProfileManager
{
    internal static class UiTheme
    {
        internal static readonly Color Accent = Color.FromArgb(64, 208, 164), Ink = Color.FromArgb(230, 242, 238), Muted = Color.FromArgb(134, 166, 158), Sidebar = Color.FromArgb(10, 25, 23),
            Surface = Color.FromArgb(18, 40, 37), Input = Color.FromArgb(11, 29, 27), Line = Color.FromArgb(36, 72, 64), Danger = Color.FromArgb(240, 108, 108);
        /// <summary>
        /// Returns a new Font on every call; nothing is cached or shared.
        /// </summary>
        internal static Font Font(float size, bool bold = false) { return new Font("Microsoft YaHei UI", size, bold ? FontStyle.Bold : FontStyle.Regular); }
        internal static Label Text(string text, float size, Color color, bool bold = false)
        {
            return new ThemeLabel { Text = text, Font = Font(size, bold), ForeColor = color, BackColor = Color.Transparent, Dock = DockStyle.Fill, AutoSize = false, Margin = Padding.Empty, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
        }
        // 按 TextRenderer 绘制并裁剪到所在格（与 Windows 一致）；Mono 的 Label 在行高超出格高时整行不画。
        private sealed class ThemeLabel : Label
        {
            protected override void OnPaint(PaintEventArgs e)
            {
                int align = (int)TextAlign; TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | (AutoEllipsis ? TextFormatFlags.EndEllipsis : 0);
                // ContentAlignment values form a 3×3 bit grid: 0x070 is the middle row, 0x700 the
                // bottom row, 0x222 the center column and 0x444 the right column. MiddleLeft
                // (0x010) therefore gives VerticalCenter and no horizontal flag, which means left.
                flags |= (align & 0x070) != 0 ? TextFormatFlags.VerticalCenter : (align & 0x700) != 0 ? TextFormatFlags.Bottom : 0;
                flags |= (align & 0x222) != 0 ? TextFormatFlags.HorizontalCenter : (align & 0x444) != 0 ? TextFormatFlags.Right : 0;
                // Disabled labels draw in Muted regardless of ForeColor.
                TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? ForeColor : Muted, flags);
            }
        }
        // 未设样式的表格行列按比例填满（各平台一致），固定行列宽高按窗口 DPI 缩放，与 AutoScale 缩放的控件尺寸一致。
        internal static void NormalizeLayout(Control root) { NormalizeLayout(root, root is BorderlessForm form ? form.Dpi(1F) : 1F); }
        private static void NormalizeLayout(Control parent, float scale)
        {
            if (parent is TableLayoutPanel table)
            {
                while (table.ColumnStyles.Count < table.ColumnCount) table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                while (table.RowStyles.Count < table.RowCount) table.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                // Scaling multiplies in place, so each control tree should pass through
                // NormalizeLayout only once; for example, AppDialog's 44-unit title row becomes 66
                // at 144 DPI.
                foreach (RowStyle row in table.RowStyles) if (row.SizeType == SizeType.Absolute) row.Height *= scale;
                foreach (ColumnStyle column in table.ColumnStyles) if (column.SizeType == SizeType.Absolute) column.Width *= scale;
            }
            foreach (Control child in parent.Controls) NormalizeLayout(child, scale);
        }
        // 无边框窗口：按住 handle 拖动窗口（托管鼠标事件，不依赖 user32）。
        internal static void Drag(Control handle, Form form)
        {
            Point cursor = Point.Empty, origin = Point.Empty; bool dragging = false;
            // Positions come from Cursor.Position in screen coordinates because the handle moves
            // with the form. A drag starts only with the left button on a window in Normal state.
            handle.MouseDown += (s, e) => { if (e.Button != MouseButtons.Left || form.WindowState != FormWindowState.Normal) return; dragging = true; cursor = Cursor.Position; origin = form.Location; };
            // Example: pressing at (500, 300) with the form at (100, 100) and moving to (530, 310)
            // puts the form at (130, 110).
            handle.MouseMove += (s, e) => { if (dragging && e.Button == MouseButtons.Left) form.Location = new Point(origin.X + Cursor.Position.X - cursor.X, origin.Y + Cursor.Position.Y - cursor.Y); };
            handle.MouseUp += (s, e) => dragging = false;
        }
    }
}
