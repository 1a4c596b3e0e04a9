/*
 * A flat themed button whose colors follow its Enabled state: the constructor sets the font, text
 * color and hover and press colors once, ApplyColors picks the background and border, and OnPaint
 * redraws the face only while disabled.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace OnlineProfileManager
{
    internal sealed class ActionButton : Button
    {
        private readonly bool primary;
        internal ActionButton(string text, bool primary = false)
        {
            this.primary = primary; Text = text; Dock = DockStyle.Fill; Margin = Padding.Empty; FlatStyle = FlatStyle.Flat; UseVisualStyleBackColor = false; UseMnemonic = false; Cursor = Cursors.Hand;
            Font = UiTheme.Font(10.5F, primary); ForeColor = primary ? UiTheme.Sidebar : UiTheme.Ink;
            FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(96, 226, 186) : UiTheme.Line; FlatAppearance.MouseDownBackColor = primary ? Color.FromArgb(48, 170, 134) : UiTheme.Input;
            ApplyColors();
        }
        private void ApplyColors()
        {
            // Disabled takes precedence over primary, so a disabled primary button gets the same
            // Input background and Line border as a disabled plain one.
            BackColor = !Enabled ? UiTheme.Input : primary ? UiTheme.Accent : UiTheme.Surface;
            FlatAppearance.BorderColor = primary && Enabled ? UiTheme.Accent : UiTheme.Line;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            // While disabled, the area one pixel inside the border is painted over with BackColor
            // and the text is redrawn in Muted. NoPrefix matches UseMnemonic = false, so an
            // ampersand shows literally.
            base.OnPaint(e); if (Enabled) return;
            Rectangle inner = Rectangle.Inflate(ClientRectangle, -1, -1);
            using (var brush = new SolidBrush(BackColor)) e.Graphics.FillRectangle(brush, inner);
            TextRenderer.DrawText(e.Graphics, Text, Font, inner, UiTheme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
        /// <summary>
        /// Colors are updated before the base call, so handlers of the change already see the new
        /// BackColor.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) { ApplyColors(); base.OnEnabledChanged(e); }
    }
}
