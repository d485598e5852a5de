/*
 * Builds a fixed-width modal message box at 96-DPI sizes. A kind picks the colour of a left stripe
 * and of the tinted title, the message label is as tall as its wrapped text, and a footer holds at
 * most two buttons laid out from right to left. Show creates, shows and disposes the dialog and
 * returns the result of the button that closed it.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace cyteRa.Ui;

internal enum MessageKind { Error, Warning, Success, Question }

/// <summary>The themed message box: a coloured stripe for the kind, the message, and up to two buttons.</summary>
internal sealed class MessageDialog : ThemedForm
{
    private const int Width96 = 420;

    private MessageDialog(string title, string message, MessageKind kind, string[] buttons)
    {
        Text = title;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        BeginLayout();

        // Question, and any other kind, uses the accent colour.
        Color color = kind switch
        {
            MessageKind.Error => Theme.Error,
            MessageKind.Warning => Theme.Warning,
            MessageKind.Success => Theme.Success,
            _ => Theme.Accent,
        };
        // The stripe is 1000 tall so it covers the left edge whatever the final height turns out
        // to be.
        Controls.Add(new Panel { Bounds = new Rectangle(0, 0, 4, 1000), BackColor = color });
        Controls.Add(CreateLabel(title, Theme.SemiboldFont(12f), Theme.Blend(color, Theme.Text, 0.3f), new Rectangle(24, 18, Width96 - 48, 26)));

        // The message wraps, and the label is as tall as its lines need.
        int height = TextRenderer.MeasureText(message, Theme.Font(9.5f), new Size(Width96 - 48, 0), TextFormatFlags.WordBreak).Height;
        Label text = CreateLabel(message, Theme.Font(9.5f), Theme.Text, new Rectangle(24, 52, Width96 - 48, height + 4));
        text.AutoEllipsis = false;
        Controls.Add(text);

        var footer = new Panel { Bounds = new Rectangle(0, text.Bottom + 20, Width96, 60), BackColor = Theme.Surface };
        Controls.Add(footer);
        // When no buttons are given, a single OK is used.
        if (buttons.Length == 0)
        {
            buttons = ["OK"];
        }
        // The first button answers OK and sits on the right; a second one answers Cancel.
        int right = Width96 - 16;
        // Only the first two labels are used. Each button is 100 wide with a 12 gap, so the first
        // spans 304 to 404 and the second 192 to 292.
        foreach ((string label, int index) in buttons.Take(2).Select((b, i) => (b, i)))
        {
            var button = new NeonButton
            {
                Text = label,
                Style = index == 0 ? NeonButtonStyle.Primary : NeonButtonStyle.Default,
                DialogResult = index == 0 ? DialogResult.OK : DialogResult.Cancel,
                BackColor = Theme.Surface,
                Bounds = new Rectangle(right - 100, 12, 100, 36),
            };
            right -= 112;
            footer.Controls.Add(button);
            if (index == 0)
            {
                AcceptButton = button;
            }
            // CancelButton is set on every pass, so it ends on the last button. With two buttons
            // that is the Cancel one; with one it is the OK button, so Esc closes a one-button
            // dialog with OK.
            CancelButton = button;
        }

        // The form height ends at the footer's bottom, which follows from the measured height of
        // the message.
        EndLayout(Width96, footer.Bottom);
    }

    public static DialogResult Show(IWin32Window? owner, string title, string message, MessageKind kind, params string[] buttons)
    {
        using var dialog = new MessageDialog(title, message, kind, buttons);
        return dialog.ShowDialog(owner);
    }
}
