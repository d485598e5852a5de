using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace cyteRa.Ui;

/// <summary>A control that paints itself, double-buffered, in the theme's colours.</summary>
internal class ThemedControl : Control
{
    public ThemedControl()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        ForeColor = Theme.Text;
    }

    /// <summary>A length in 96-DPI pixels, scaled to the screen.</summary>
    protected float Dpi(float value) => value * Theme.ScaleFactor;

    /// <summary>Fills the control with the parent's colour, so rounded corners blend in.</summary>
    protected void PaintParentBackground(Graphics g) => g.Clear(Parent?.BackColor ?? BackColor);

    protected static void PrepareGraphics(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
    }

    /// <summary>Draws the rounded body every themed control has: a fill and a one-pixel border.</summary>
    protected void PaintBody(Graphics g, Color fill, Color border, float radius)
    {
        using GraphicsPath path = Theme.RoundedRectangle(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Dpi(radius));
        using (var brush = new SolidBrush(fill))
        {
            g.FillPath(brush, path);
        }
        using var pen = new Pen(border, 1f);
        g.DrawPath(pen, path);
    }
}
