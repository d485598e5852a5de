using System;
using System.Drawing;
using System.Windows.Forms;

namespace cyteRa.Ui;

internal enum NeonButtonStyle
{
    /// <summary>A raised neutral button, as for Cancel.</summary>
    Default,
    /// <summary>The glowing accent button for the dialog's main action.</summary>
    Primary,
    /// <summary>Text and icon in the accent colour on a frame that lights up on hover.</summary>
    Ghost,
}

/// <summary>
/// A rounded button with an optional icon glyph; usable as a form's AcceptButton or CancelButton.
/// </summary>
internal sealed class NeonButton : ThemedControl, IButtonControl
{
    private NeonButtonStyle style;
    private string? icon;
    private bool hovered;
    private bool pressed;

    public NeonButton()
    {
        SetStyle(ControlStyles.Selectable, true);
        Cursor = Cursors.Hand;
        Font = Theme.SemiboldFont(9.5f);
    }

    public DialogResult DialogResult { get; set; }

    public NeonButtonStyle Style
    {
        get => style;
        set { style = value; Invalidate(); }
    }

    /// <summary>A glyph of Theme.IconFont, drawn before the text where that font exists.</summary>
    public string? Icon
    {
        get => icon;
        set { icon = value; Invalidate(); }
    }

    public void NotifyDefault(bool value) => Invalidate();

    public void PerformClick()
    {
        if (CanSelect)
        {
            OnClick(EventArgs.Empty);
        }
    }

    protected override void OnClick(EventArgs e)
    {
        // As with Button, a DialogResult closes a modal form.
        if (DialogResult != DialogResult.None && FindForm() is Form form)
        {
            form.DialogResult = DialogResult;
        }
        base.OnClick(e);
    }

    /// <summary>Space clicks the focused button; Enter is the form's, which clicks its default button on key down.</summary>
    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (e.KeyCode is Keys.Space)
        {
            PerformClick();
        }
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hovered = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hovered = false; Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); pressed = true; Invalidate(); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); pressed = false; Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        PaintParentBackground(g);
        PrepareGraphics(g);

        Color fill, border, text;
        switch (style)
        {
            case NeonButtonStyle.Primary:
                fill = hovered ? Theme.Blend(Theme.Accent, Color.White, 0.25f) : Theme.Accent;
                border = Theme.Blend(Theme.Accent, Color.White, 0.4f);
                text = Theme.Background;
                break;
            case NeonButtonStyle.Ghost:
                fill = hovered ? Theme.Blend(BackColor, Theme.Accent, 0.1f) : BackColor;
                border = hovered ? Theme.Accent : Theme.WithAlpha(Theme.Accent, 90);
                text = Theme.AccentText;
                break;
            default:
                fill = hovered ? Theme.Blend(Theme.SurfaceRaised, Theme.Text, 0.06f) : Theme.SurfaceRaised;
                border = Theme.BorderStrong;
                text = Theme.Text;
                break;
        }
        if (pressed)
        {
            fill = Theme.Blend(fill, Theme.Background, 0.25f);
        }
        if (!Enabled)
        {
            fill = Theme.Blend(fill, BackColor, 0.7f);
            border = Theme.Blend(border, BackColor, 0.7f);
            text = Theme.Blend(text, BackColor, 0.6f);
        }
        PaintBody(g, fill, border, 8f);

        // The glyph and the text are centred together.
        Font? glyphs = icon is null ? null : Theme.IconFont(10.5f);
        Size textSize = TextRenderer.MeasureText(g, Text, Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        Size glyphSize = glyphs is null ? Size.Empty : TextRenderer.MeasureText(g, icon, glyphs, Size.Empty, TextFormatFlags.NoPadding);
        int gap = glyphs is null ? 0 : (int)Dpi(8f);
        int x = (Width - textSize.Width - glyphSize.Width - gap) / 2;
        if (glyphs is not null)
        {
            TextRenderer.DrawText(g, icon, glyphs, new Point(x, (Height - glyphSize.Height) / 2), text, TextFormatFlags.NoPadding);
        }
        TextRenderer.DrawText(g, Text, Font, new Point(x + glyphSize.Width + gap, (Height - textSize.Height) / 2), text, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        if (Focused && ShowFocusCues)
        {
            using var focus = new Pen(Theme.WithAlpha(Theme.Accent, 160), 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot };
            g.DrawRectangle(focus, Dpi(3f), Dpi(3f), Width - Dpi(7f), Height - Dpi(7f));
        }
    }
}
