using System.Drawing;
using System.Windows.Forms;

namespace cyteRa.Ui;

/// <summary>
/// A dark fixed-size dialog. Its layout is written in 96-DPI pixels between BeginLayout and
/// EndLayout, which scales it to the screen.
/// </summary>
internal class ThemedForm : Form
{
    public ThemedForm()
    {
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.Font(9f);
    }

    protected void BeginLayout() => SuspendLayout();

    /// <summary>Sets the client size, given in 96-DPI pixels, and scales the controls by Theme.ScaleFactor.</summary>
    protected void EndLayout(int width, int height)
    {
        float factor = Theme.ScaleFactor;
        if (factor != 1f)
        {
            foreach (Control control in Controls)
            {
                control.Scale(new SizeF(factor, factor));
            }
        }
        ClientSize = new Size((int)(width * factor), (int)(height * factor));
        ResumeLayout(false);
    }

    /// <summary>A plain label; long texts end in an ellipsis unless AutoEllipsis is switched off.</summary>
    protected Label CreateLabel(string text, Font font, Color color, Rectangle bounds, Color? backColor = null) => new()
    {
        Text = text,
        Font = font,
        ForeColor = color,
        BackColor = backColor ?? Theme.Background,
        Bounds = bounds,
        AutoEllipsis = true,
        UseMnemonic = false,
    };

    protected Control CreateSeparator(Rectangle bounds) => new Panel { Bounds = bounds, BackColor = Theme.Border };
}
