/*
 * A modal message box built on BorderlessForm, with a title row, body text and a button row; its
 * height is sized to the measured body text. Alert shows it with one button and discards the
 * result. Confirm adds a cancel button and reports whether the primary button closed it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace OnlineProfileManager
{
    internal enum DialogTone { Neutral, Success, Warning, Error }
    internal sealed class AppDialog : BorderlessForm
    {
        internal readonly ActionButton PrimaryButton, CancelAction;
        internal AppDialog(string title, string text, string primary, string cancel, DialogTone tone)
        {
            Text = title; StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false; MinimizeBox = false; MaximizeBox = false;
            Color color = tone == DialogTone.Error ? UiTheme.Danger : tone == DialogTone.Warning ? Color.FromArgb(236, 184, 92) : tone == DialogTone.Success ? UiTheme.Accent : UiTheme.Ink;
            // The text is measured with the form font at 464 px wide, which is the 520 px client
            // minus the two 28 px side paddings. The height comes back in current-DPI pixels.
            int measured = TextRenderer.MeasureText(text ?? "", Font, new Size(464, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
            // Dividing by Dpi(1F) converts back to 96-DPI units like the other sizes, and the body
            // adds at most 520. Example at 144 DPI: 60 px measured becomes 40, plus 8 gives 48, so
            // the client height is 196.
            ClientSize = new Size(520, 148 + Math.Min(520, (int)(measured / Dpi(1F)) + 8));
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(28, 20, 28, 22), Margin = Padding.Empty };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
            Label heading = UiTheme.Text(title, 13F, color, true); layout.Controls.Add(heading, 0, 0); UiTheme.Drag(heading, this);
            Label body = UiTheme.Text(text, 10.5F, UiTheme.Ink); body.TextAlign = ContentAlignment.TopLeft; body.AutoEllipsis = true; layout.Controls.Add(body, 0, 1);
            var buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Padding = new Padding(0, 12, 0, 0), Margin = Padding.Empty };
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F)); buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 148F)); buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 136F));
            PrimaryButton = new ActionButton(primary, true) { DialogResult = DialogResult.OK }; buttons.Controls.Add(PrimaryButton, 2, 0);
            // Without cancel text no second button is created, and CancelAction stays null.
            if (cancel != null) { CancelAction = new ActionButton(cancel) { DialogResult = DialogResult.Cancel, Margin = new Padding(0, 0, 12, 0) }; buttons.Controls.Add(CancelAction, 1, 0); }
            layout.Controls.Add(buttons, 0, 2); Controls.Add(layout);
            // Esc maps to the cancel button, or to the primary button in an alert, so Esc in an
            // alert returns OK. Focus starts on the cancel button when there is one.
            AcceptButton = PrimaryButton; CancelButton = CancelAction ?? PrimaryButton; ActiveControl = CancelAction ?? PrimaryButton;
            UiTheme.NormalizeLayout(this);
        }
        internal static void Alert(IWin32Window owner, string title, string text, string primary, DialogTone tone = DialogTone.Neutral)
        {
            using (var dialog = new AppDialog(title, text, primary, null, tone)) dialog.ShowDialog(owner);
        }
        internal static bool Confirm(IWin32Window owner, string title, string text, string primary, string cancel, DialogTone tone)
        {
            // Closing by Esc or by the cancel button yields Cancel, so only the primary button
            // makes this true.
            using (var dialog = new AppDialog(title, text, primary, cancel, tone)) return dialog.ShowDialog(owner) == DialogResult.OK;
        }
    }
}
