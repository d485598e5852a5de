using System;
using System.Windows.Forms;

namespace cyteRa.Ui;

/// <summary>
/// A rounded choice chip. A click doesn't check it by itself: the owner sets Checked in its Click
/// handler, as a radio group or a toggle.
/// </summary>
internal sealed class ChipButton : ThemedControl
{
    private bool isChecked;

    public ChipButton()
    {
        Cursor = Cursors.Hand;
        Font = Theme.Font(9f);
    }

    /// <summary>What the chip stands for, for the owner.</summary>
    public object? Value { get; set; }

    public bool Checked
    {
        get => isChecked;
        set { isChecked = value; Invalidate(); }
    }

    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        PaintParentBackground(e.Graphics);
        PrepareGraphics(e.Graphics);
        var fill = isChecked ? Theme.Blend(Theme.Surface, Theme.Accent, 0.16f) : Theme.Surface;
        var border = isChecked ? Theme.Accent : Theme.Border;
        var text = isChecked ? Theme.AccentText : Theme.TextMuted;
        if (!Enabled)
        {
            fill = Theme.Blend(fill, BackColor, 0.6f);
            border = Theme.Blend(border, BackColor, 0.6f);
            text = Theme.Blend(text, BackColor, 0.6f);
        }
        PaintBody(e.Graphics, fill, border, Height / 2f);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}

/// <summary>An on/off switch. A click doesn't flip it by itself: the owner sets Checked.</summary>
internal sealed class ToggleSwitch : ThemedControl
{
    private bool isChecked;

    public ToggleSwitch() => Cursor = Cursors.Hand;

    public bool Checked
    {
        get => isChecked;
        set { isChecked = value; Invalidate(); }
    }

    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        PaintParentBackground(g);
        PrepareGraphics(g);
        var track = isChecked ? Theme.Accent : Theme.SurfaceRaised;
        var knob = isChecked ? Theme.Background : Theme.TextMuted;
        if (!Enabled)
        {
            track = Theme.Blend(track, BackColor, 0.6f);
            knob = Theme.Blend(knob, BackColor, 0.6f);
        }
        PaintBody(g, track, isChecked ? track : Theme.BorderStrong, Height / 2f);
        float size = Height - Dpi(8f);
        using var brush = new System.Drawing.SolidBrush(knob);
        g.FillEllipse(brush, isChecked ? Width - Dpi(4f) - size : Dpi(4f), Dpi(4f), size, size);
    }
}
