/*
 * Wraps a borderless TextBox in a ThemedControl that paints the rounded frame; text, length limit,
 * font choice and placeholder are all passed through to that inner editor. The frame colour is
 * picked at paint time from the error flag, focus and enabled state. The editor's focus changes
 * invalidate the frame so that it repaints.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace cyteRa.Ui;

/// <summary>
/// A single-line text editor in a rounded frame, with a placeholder while empty and a red frame
/// while Error is set.
/// </summary>
internal sealed class InputBox : ThemedControl
{
    private readonly Field editor = new() { BorderStyle = BorderStyle.None, BackColor = Theme.Surface, ForeColor = Theme.Text, Font = Theme.Font(10f) };
    private bool error;

    public InputBox()
    {
        // The editor's text changes are raised as this control's own TextChanged, so handlers
        // subscribed on the InputBox see the typing.
        editor.TextChanged += (_, e) => OnTextChanged(e);
        editor.GotFocus += (_, _) => Invalidate();
        editor.LostFocus += (_, _) => Invalidate();
        Controls.Add(editor);
    }

    public override string Text
    {
        get => editor.Text;
        set => editor.Text = value;
    }

    public int MaxLength
    {
        get => editor.MaxLength;
        set => editor.MaxLength = value;
    }

    public bool Monospace
    {
        get => editor.Font == Theme.MonoFont(10.5f);
        set => editor.Font = value ? Theme.MonoFont(10.5f) : Theme.Font(10f);
    }

    /// <summary>A hint drawn in the editor while it is empty.</summary>
    public string? Placeholder
    {
        get => editor.Placeholder;
        // The editor is invalidated so that a new placeholder is drawn at once.
        set { editor.Placeholder = value; editor.Invalidate(); }
    }

    public bool Error
    {
        get => error;
        set { error = value; Invalidate(); }
    }

    public new bool Focus() => editor.Focus();

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // The editor keeps its own height and is centred vertically, inset by a DPI-scaled 10 on
        // both sides.
        int inset = (int)Dpi(10f);
        editor.Bounds = new Rectangle(inset, (Height - editor.Height) / 2, Width - 2 * inset, editor.Height);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        // A disabled box shows its text dimmed.
        editor.ForeColor = Enabled ? Theme.Text : Theme.TextDim;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        PaintParentBackground(e.Graphics);
        PrepareGraphics(e.Graphics);
        // The error state wins over focus, and focus wins over the enabled or disabled look.
        Color border = error ? Theme.Error : editor.Focused ? Theme.Accent : Enabled ? Theme.BorderStrong : Theme.Border;
        PaintBody(e.Graphics, Theme.Surface, border, 6f);
    }

    /// <summary>The text box itself, which paints the placeholder over its empty face.</summary>
    private sealed class Field : TextBox
    {
        private const int WmPaint = 0x000F;

        public string? Placeholder { get; set; }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // The placeholder is drawn after the TextBox has handled WM_PAINT, so it lands on top
            // of the empty face; it is drawn only while there is no text.
            if (m.Msg == WmPaint && TextLength == 0 && !string.IsNullOrEmpty(Placeholder))
            {
                using Graphics g = CreateGraphics();
                TextRenderer.DrawText(g, Placeholder, Font, new Point(1, 0), Theme.TextDim, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }
        }
    }
}
