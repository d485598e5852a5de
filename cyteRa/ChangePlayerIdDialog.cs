/*
 * Lets the user type a new numeric PlayerID and switch the local profile to it. Every text change
 * runs CheckInput, which enables Switch only for a parseable ID that differs from the current one
 * and shows a hint saying whether the store already lists a profile for that ID. SwitchProfile
 * calls ProfileStore.SwitchTo, keeps the result in SelectedProfile and closes with OK; a
 * ProfileStoreException leaves the dialog open behind an error message. The nested Callout control
 * paints the warning box at the top.
 */
#nullable enable

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using cyteRa.Core;
using cyteRa.Ui;

namespace cyteRa;

/// <summary>
/// Switches the local PlayerID, and with it the profile: an ID used before gets its profile back,
/// an ID that has never been used before starts a new profile.
/// </summary>
internal sealed class ChangePlayerIdDialog : ThemedForm
{
    /// <summary>
    /// Shared by the footer panel and EndLayout, so the footer spans the whole client width.
    /// </summary>
    private const int Width96 = 480;

    private readonly ProfileStore profileStore;
    private readonly PlayerProfile current;
    private readonly string nickname;
    private readonly InputBox idBox;
    private readonly Label idHint;
    private readonly NeonButton switchButton;

    public ChangePlayerIdDialog(ProfileStore profileStore, PlayerProfile current, string nickname)
    {
        this.profileStore = profileStore;
        this.current = current;
        this.nickname = nickname;
        Text = "Change PlayerID";

        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        BeginLayout();

        Controls.Add(CreateLabel("Change PlayerID", Theme.SemiboldFont(14f), Theme.Text, new Rectangle(24, 20, 400, 30)));
        var callout = new Callout
        {
            Bounds = new Rectangle(24, 60, 432, 92),
            Text = "Your PlayerID is who you are on the LAN: stats, classes and your public profile are stored under it. A " +
                "different ID is a different player.\n\nOnly change it to get back to an ID you used before.",
        };
        Controls.Add(callout);

        Controls.Add(CreateLabel("Current PlayerID", Theme.Font(8.5f), Theme.TextMuted, new Rectangle(24, 168, 200, 18)));
        Controls.Add(CreateLabel(current.PlayerId.ToString(), Theme.MonoFont(13f), Theme.Text, new Rectangle(22, 187, 200, 28)));

        Controls.Add(CreateLabel("New PlayerID", Theme.Font(8.5f), Theme.TextMuted, new Rectangle(240, 168, 200, 18)));
        // Ten characters fit the ten digits of 2147483647, but a value such as 9999999999 still
        // fits and is then rejected by PlayerId.TryParse.
        idBox = new InputBox
        {
            Bounds = new Rectangle(240, 186, 216, 34),
            Monospace = true,
            MaxLength = 10,
            BackColor = Theme.Background,
            Placeholder = "e.g. 2040263174",
        };
        // Re-validating on every edit keeps the button state and the hint line in step with the
        // box.
        idBox.TextChanged += (_, _) => CheckInput();
        Controls.Add(idBox);
        idHint = CreateLabel("", Theme.Font(8.25f), Theme.TextDim, new Rectangle(240, 223, 216, 18));
        Controls.Add(idHint);

        var footer = new Panel { Bounds = new Rectangle(0, 256, Width96, 64), BackColor = Theme.Surface };
        Controls.Add(footer);
        var folderButton = new NeonButton
        {
            Text = "Profile folder",
            Icon = "\uED25",
            Style = NeonButtonStyle.Ghost,
            BackColor = Theme.Surface,
            Bounds = new Rectangle(16, 14, 130, 36),
        };
        folderButton.Click += (_, _) => OpenProfileFolder();
        footer.Controls.Add(folderButton);

        switchButton = new NeonButton
        {
            Text = "Switch",
            Style = NeonButtonStyle.Primary,
            BackColor = Theme.Surface,
            Bounds = new Rectangle(336, 14, 120, 36),
        };
        switchButton.Click += (_, _) => SwitchProfile();
        footer.Controls.Add(switchButton);

        // Left edge is 336 - 12 - 100 = 224, leaving a 12 px gap before Switch; its DialogResult
        // closes the form with no handler.
        var cancel = new NeonButton { Text = "Cancel", DialogResult = DialogResult.Cancel, BackColor = Theme.Surface, Bounds = new Rectangle(switchButton.Left - 12 - 100, 14, 100, 36) };
        footer.Controls.Add(cancel);

        AcceptButton = switchButton;
        CancelButton = cancel;

        // footer.Bottom is 256 + 64 = 320, so the client area ends exactly at the footer's lower
        // edge.
        EndLayout(Width96, footer.Bottom);
        // Sets the starting hint and Switch state before the box has any text.
        CheckInput();
    }

    /// <summary>The freshly switched profile when the dialog closed with OK.</summary>
    public PlayerProfile? SelectedProfile { get; private set; }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Focus is set once the form is on screen, so typing can start right away.
        idBox.Focus();
    }

    /// <summary>Validates the typed id live and mirrors it on the Switch button and the hint line.</summary>
    private bool CheckInput()
    {
        // Surrounding spaces are ignored for validation and for the hint.
        string raw = idBox.Text.Trim();
        bool valid = PlayerId.TryParse(raw, out int id);
        // An empty box is not flagged, so the field only turns to its error state once something
        // unparseable is typed.
        idBox.Error = raw.Length > 0 && !valid;
        // Typing the current ID gives valid = true but keeps Switch disabled, since switching to
        // the same profile would change nothing.
        switchButton.Enabled = valid && id != current.PlayerId;

        if (raw.Length == 0)
        {
            idHint.Text = "A positive whole number";
            idHint.ForeColor = Theme.TextDim;
        }
        else if (!valid)
        {
            idHint.Text = "Only digits, 1 to 2147483647";
            idHint.ForeColor = Theme.Blend(Theme.Error, Theme.Text, 0.2f);
        }
        else if (id == current.PlayerId)
        {
            idHint.Text = "That's your current PlayerID";
            idHint.ForeColor = Theme.TextDim;
        }
        else
        {
            // The store is asked on each edit that yields a new valid ID; the answer only chooses
            // the hint text.
            bool exists = profileStore.ListProfileIds().Contains(id);
            idHint.Text = exists ? "You used this ID before: its profile is reused" : "A new profile is created for this ID";
            idHint.ForeColor = Theme.TextMuted;
        }

        // Reports parse validity only; callers must still compare against the current ID
        // themselves, as SwitchProfile does.
        return valid;
    }

    private void SwitchProfile()
    {
        // Repeats every check because this can also run through AcceptButton, independent of the
        // hint shown.
        if (!CheckInput() || !PlayerId.TryParse(idBox.Text, out int id) || id == current.PlayerId)
        {
            return;
        }

        try
        {
            // The nickname passed in is used when Nickname.Validate returns null for it; otherwise
            // the current profile's nickname is carried over.
            SelectedProfile = profileStore.SwitchTo(id, Nickname.Validate(nickname) is null ? nickname : current.Nickname);
        }
        catch (ProfileStoreException ex)
        {
            // SelectedProfile is not assigned on this path and the dialog stays open for another
            // attempt.
            MessageDialog.Show(this, "PlayerID not changed", ex.Message, MessageKind.Error, "OK");
            return;
        }

        // Setting DialogResult on a modal form closes it, handing SelectedProfile to the caller.
        DialogResult = DialogResult.OK;
    }

    private void OpenProfileFolder()
    {
        // Opens the folder of the current ID, not of the one typed in the box.
        string folder = profileStore.GetProfileDirectory(current.PlayerId);
        try
        {
            // The path is quoted so spaces stay in one argument; when the profile folder does not
            // exist, the store root is opened instead.
            System.Diagnostics.Process.Start("explorer.exe", "\"" + (Directory.Exists(folder) ? folder : profileStore.Root) + "\"");
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            MessageDialog.Show(this, "Folder can't be opened", ex.Message, MessageKind.Error, "OK");
        }
    }

    /// <summary>
    /// Warning callout at the top of the dialog, with the warning glyph ahead of the wrapped text.
    /// </summary>
    private sealed class Callout : ThemedControl
    {
        public Callout()
        {
            BackColor = Theme.Background;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;

            PaintParentBackground(g);
            PrepareGraphics(g);
            // The half-pixel inset puts the 1 px border on pixel centres, and the 1.5 trim keeps
            // the right and bottom strokes inside the control.
            var rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (GraphicsPath body = Theme.RoundedRectangle(rect, Dpi(8f)))
            {
                using (var fill = new SolidBrush(Theme.Blend(Theme.Background, Theme.Warning, 0.08f)))
                {
                    g.FillPath(fill, body);
                }

                using (var border = new Pen(Theme.WithAlpha(Theme.Warning, 120), 1f))
                {
                    g.DrawPath(border, body);
                }
            }

            // Text starts 16 units in when no icon font is available; with the glyph drawn at 14
            // it moves to 44 to clear it.
            int textLeft = (int)Dpi(16f);
            Font icons = Theme.IconFont(14f);
            if (icons is not null)
            {
                TextRenderer.DrawText(g, "\uE7BA", icons, new Point((int)Dpi(14f), (int)Dpi(14f)), Theme.Warning, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                textLeft = (int)Dpi(44f);
            }

            // NoPrefix keeps any ampersand literal and WordBreak wraps the text within the box
            // inset 14 on the right and 20 in total height.
            TextRenderer.DrawText(g, Text, Theme.Font(9f), new Rectangle(textLeft, (int)Dpi(12f), Width - textLeft - (int)Dpi(14f), Height - (int)Dpi(20f)), Theme.Blend(Theme.Warning, Theme.Text, 0.6f), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }
    }
}
