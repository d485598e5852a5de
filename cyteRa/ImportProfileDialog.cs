/*
 * Runs a two-step import dialog built on WinForms. The source page takes a folder path, and
 * ProfileImport.Scan turns it into an ImportScan. The player page lists that scan's candidates,
 * pre-selects one and asks for a nickname; Import then copies the files through
 * ProfileImport.Import and reads the resulting current profile back from the ProfileStore. Both
 * steps hang off one primary button, and Next chooses the step by which page panel is visible. The
 * fields scan and scannedPath are shared state: a successful Scan sets them, and the player page
 * and Import read them, so Scan must succeed before either can run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using cyteRa.Core;
using cyteRa.Ui;

namespace cyteRa;

/// <summary>
/// Imports a player profile from an older install's bgData folder: the player's private profile
/// files and their public profile/playercard. The chosen player becomes the new active profile.
/// </summary>
internal sealed class ImportProfileDialog : ThemedForm
{
    /// <summary>
    /// Shared width of both page panels and the button strip, also given to EndLayout as the form's
    /// width.
    /// </summary>
    private const int Width96 = 620;

    private readonly ProfileStore profileStore;
    private readonly PlayerProfile current;
    private readonly Panel sourcePage;
    private readonly InputBox pathBox;
    private readonly Label sourceError;
    private readonly Panel playerPage;
    private readonly Label foundLabel;
    private readonly CandidateList candidateList;
    private readonly InputBox nicknameBox;
    private readonly Label nicknameHint;
    private readonly Label summary;
    private readonly NeonButton backButton;
    private readonly NeonButton primaryButton;
    /// <summary>
    /// Stays null until a Scan call returns. Code that runs only on the player page dereferences it
    /// with !.
    /// </summary>
    private ImportScan? scan;
    /// <summary>
    /// The trimmed path that produced the scan shown on the player page. Import passes this to
    /// ProfileImport.Import rather than the box's current text.
    /// </summary>
    private string? scannedPath;

    public ImportProfileDialog(ProfileStore profileStore, PlayerProfile current)
    {
        this.profileStore = profileStore;
        this.current = current;
        Text = "Import a player profile";
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        // Paired with the EndLayout call at the end of the constructor, which receives the layout
        // width and the bottom of the button strip as the form's extent.
        BeginLayout();

        Controls.Add(CreateLabel("Import a player profile", Theme.SemiboldFont(14f), Theme.Text,
            new Rectangle(24, 20, 500, 30), Theme.Background));
        var intro = CreateLabel(
            "Bring your PlayerID, stats and public profile over from an old bgT5 game folder. " +
            "Only the files of the player you choose are copied; the old folder isn't changed.",
            Theme.Font(9f), Theme.TextMuted, new Rectangle(24, 54, 572, 40), Theme.Background);
        intro.AutoEllipsis = false;
        Controls.Add(intro);

        // --- Page 1: where the old install is ---
        sourcePage = new Panel { Bounds = new Rectangle(0, 100, Width96, 300), BackColor = Theme.Background };
        sourcePage.Controls.Add(CreateLabel("Old Black Ops folder with bgT5, or its bgData folder", Theme.Font(8.5f),
            Theme.TextMuted, new Rectangle(24, 4, 500, 18), Theme.Background));
        pathBox = new InputBox
        {
            Bounds = new Rectangle(24, 22, 462, 34),
            BackColor = Theme.Background,
            Text = Environment.CurrentDirectory,
            Placeholder = "e.g. D:\\Games\\Black Ops"
        };
        // The lambda reads sourceError, which is only assigned a few lines below. This works
        // because pathBox.Text was set in the initializer before the handler was attached, so the
        // handler first fires on a later edit.
        pathBox.TextChanged += (_, _) => sourceError.Text = "";
        sourcePage.Controls.Add(pathBox);
        var browse = new NeonButton { Text = "Browse", Icon = "\uED25", BackColor = Theme.Background, Bounds = new Rectangle(494, 23, 102, 32) };
        browse.Click += (_, _) => Browse();
        sourcePage.Controls.Add(browse);
        sourceError = CreateLabel("", Theme.Font(9f), Theme.Blend(Theme.Error, Theme.Text, 0.2f), new Rectangle(24, 64, 572, 40), Theme.Background);
        sourceError.AutoEllipsis = false;
        sourcePage.Controls.Add(sourceError);
        sourcePage.Controls.Add(new InfoList
        {
            Bounds = new Rectangle(24, 112, 572, 120),
            Lines =
            [
                "Your PlayerID: imported stats only work under the ID they were made with",
                "Stats, class setups and recent servers  (bgData\\Profiles\\<id>)",
                "Your public profile and playercard  (bgData\\Public\\<id>_*)",
                "Other players' files on a former host stay where they are"
            ]
        });
        Controls.Add(sourcePage);

        // --- Page 2: which player to import, and the nickname to give it ---
        playerPage = new Panel { Bounds = new Rectangle(0, 100, Width96, 300), BackColor = Theme.Background, Visible = false };
        foundLabel = CreateLabel("", Theme.Font(8.5f), Theme.TextMuted, new Rectangle(24, 4, 572, 18), Theme.Background);
        playerPage.Controls.Add(foundLabel);
        candidateList = new CandidateList { Bounds = new Rectangle(24, 24, 572, 176) };
        // Every selection change re-seeds the nickname field and rebuilds the summary through
        // OnCandidateSelected.
        candidateList.SelectionChanged += (_, _) => OnCandidateSelected();
        playerPage.Controls.Add(candidateList);
        playerPage.Controls.Add(CreateLabel("Nickname", Theme.Font(8.5f), Theme.TextMuted, new Rectangle(24, 212, 200, 18), Theme.Background));
        nicknameBox = new InputBox { Bounds = new Rectangle(24, 230, 250, 34), BackColor = Theme.Background, MaxLength = 64 };
        // Each keystroke revalidates the nickname, which also enables or disables the primary
        // button.
        nicknameBox.TextChanged += (_, _) => UpdateSummary();
        playerPage.Controls.Add(nicknameBox);
        nicknameHint = CreateLabel("", Theme.Font(8.25f), Theme.TextDim, new Rectangle(24, 267, 250, 18), Theme.Background);
        playerPage.Controls.Add(nicknameHint);
        summary = CreateLabel("", Theme.Font(8.75f), Theme.TextMuted, new Rectangle(296, 212, 300, 76), Theme.Background);
        summary.AutoEllipsis = false;
        playerPage.Controls.Add(summary);
        Controls.Add(playerPage);

        // --- Buttons ---
        var buttons = new Panel { Bounds = new Rectangle(0, 412, Width96, 64), BackColor = Theme.Surface };
        Controls.Add(buttons);
        backButton = new NeonButton { Text = "Back", Style = NeonButtonStyle.Ghost, BackColor = Theme.Surface, Bounds = new Rectangle(16, 14, 90, 36), Visible = false };
        backButton.Click += (_, _) => ShowSourcePage();
        buttons.Controls.Add(backButton);
        primaryButton = new NeonButton { Text = "Find players", Style = NeonButtonStyle.Primary, BackColor = Theme.Surface, Bounds = new Rectangle(456, 14, 140, 36) };
        primaryButton.Click += (_, _) => Next();
        buttons.Controls.Add(primaryButton);
        // Placed 12 px left of the primary button with a width of 100, so its left edge is 456 -
        // 12 - 100 = 344.
        var cancel = new NeonButton { Text = "Cancel", DialogResult = DialogResult.Cancel, BackColor = Theme.Surface, Bounds = new Rectangle(primaryButton.Left - 12 - 100, 14, 100, 36) };
        buttons.Controls.Add(cancel);

        // Enter clicks the primary button and so goes through Next; Escape closes the dialog with
        // DialogResult.Cancel.
        AcceptButton = primaryButton;
        CancelButton = cancel;
        ActiveControl = primaryButton;
        EndLayout(Width96, buttons.Bottom);
    }

    /// <summary>The profile the import produced; only set when the dialog returns OK.</summary>
    public PlayerProfile? ImportedProfile { get; private set; }

    /// <summary>Files copied, for the caller's summary.</summary>
    public int ImportedFileCount { get; private set; }

    private void Browse()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose the old Black Ops folder (or its bgData folder)",
            ShowNewFolderButton = false
        };
        // The folder browser is seeded only when the typed path is an existing directory.
        if (Directory.Exists(pathBox.Text))
        {
            dialog.SelectedPath = pathBox.Text;
        }

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            pathBox.Text = dialog.SelectedPath;
        }
    }

    /// <summary>
    /// Handles the primary button for both pages: the source page scans, and the player page
    /// imports.
    /// </summary>
    private void Next()
    {
        if (sourcePage.Visible)
        {
            Scan();
        }
        else
        {
            Import();
        }
    }

    private void Scan()
    {
        // Trimmed once here; this trimmed value is what gets stored in scannedPath.
        string path = pathBox.Text.Trim();
        try
        {
            scan = ProfileImport.Scan(path);
        }
        catch (ProfileImportException failure)
        {
            sourceError.Text = failure.Message;
            pathBox.Error = true;
            return;
        }

        pathBox.Error = false;
        // The scan itself succeeded here, so the box is not marked as an error, but the dialog
        // stays on the source page. Note that scan has already been replaced at this point while
        // scannedPath has not.
        if (scan.Candidates.Count == 0)
        {
            sourceError.Text = $"There are no player files in {scan.BgDataDirectory}.";
            return;
        }

        scannedPath = path;
        ShowPlayerPage();
    }

    /// <summary>
    /// Fills in the given folder and scans it straight away, moving on to the player chooser when it holds players.
    /// </summary>
    internal void ShowScan(string path)
    {
        // Setting Text raises TextChanged, which clears any old sourceError before the new scan
        // runs.
        pathBox.Text = path;
        Scan();
    }

    private void ShowPlayerPage()
    {
        // For example, three candidates produce "3 players found in … Pick yours.", while exactly
        // one drops the prompt.
        foundLabel.Text = scan!.Candidates.Count == 1
            ? $"1 player found in {scan.BgDataDirectory}"
            : $"{scan.Candidates.Count} players found in {scan.BgDataDirectory}. Pick yours.";
        // The rows must exist before Selected is set below, because the Selected setter matches
        // the new value against the rows.
        candidateList.SetCandidates(scan, current.PlayerId);
        // Pre-select whoever owns this bgData folder, else whoever is currently active, else the first.
        candidateList.Selected = scan.Candidates.FirstOrDefault(c => c.PlayerId == scan.OwnerPlayerId)
            ?? scan.Candidates.FirstOrDefault(c => c.PlayerId == current.PlayerId)
            ?? scan.Candidates[0];
        sourcePage.Visible = false;
        playerPage.Visible = true;
        backButton.Visible = true;
        primaryButton.Text = "Import";
        primaryButton.Icon = "\uE896";
        OnCandidateSelected();
    }

    /// <summary>
    /// Keeps the scan and the list, and re-enables the primary button, which UpdateSummary may have
    /// disabled because of a bad nickname.
    /// </summary>
    private void ShowSourcePage()
    {
        playerPage.Visible = false;
        sourcePage.Visible = true;
        backButton.Visible = false;
        primaryButton.Text = "Find players";
        primaryButton.Icon = null;
        primaryButton.Enabled = true;
    }

    private void OnCandidateSelected()
    {
        var candidate = candidateList.Selected;
        // Null when no row is selected; the fields are then left as they are.
        if (candidate is null)
        {
            return;
        }

        // The folder owner's nickname is only offered for the owner's own ID; otherwise an empty field,
        // or the currently active ID, gets the current nickname.
        if (candidate.PlayerId == scan!.OwnerPlayerId && Nickname.Validate(scan.OwnerNickname) is null)
        {
            nicknameBox.Text = scan.OwnerNickname;
        }
        else if (nicknameBox.Text.Length == 0 || candidate.PlayerId == current.PlayerId)
        {
            nicknameBox.Text = current.Nickname;
        }

        // The nickname's TextChanged handler already calls UpdateSummary when the text changes.
        // This call covers the case where the text was left unchanged but the candidate differs.
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        var candidate = candidateList.Selected;
        // Validate returns null for an acceptable nickname and otherwise an error message, which
        // becomes the hint text.
        string? nicknameError = Nickname.Validate(nicknameBox.Text);
        nicknameBox.Error = nicknameError is not null;
        nicknameHint.Text = nicknameError ?? "You can change it later in the launcher";
        nicknameHint.ForeColor = nicknameError is null ? Theme.TextDim : Theme.Blend(Theme.Error, Theme.Text, 0.2f);
        // The button is enabled only when a player is selected and the nickname is valid. Import
        // re-checks both conditions.
        primaryButton.Enabled = candidate is not null && nicknameError is null;

        if (candidate is null)
        {
            summary.Text = "";
            return;
        }

        // An existing store directory for this PlayerID means the import will replace it. Import
        // recomputes this value at click time.
        bool replaces = Directory.Exists(profileStore.GetProfileDirectory(candidate.PlayerId));
        summary.Text =
            $"PlayerID {candidate.PlayerId} becomes your active profile, with {candidate.PrivateFiles.Count + candidate.PublicFiles.Count} files.\n" +
            (replaces
                ? "Your existing profile for this ID is kept as a backup."
                : $"Saved in {Theme.ShortPath(profileStore.ProfilesDirectory)}.");
    }

    private void Import()
    {
        var candidate = candidateList.Selected;
        // Re-checks the same conditions UpdateSummary uses to enable the button.
        if (candidate is null || Nickname.Validate(nicknameBox.Text) is not null)
        {
            return;
        }

        // Recomputed here rather than taken from the summary, and passed to ProfileImport.Import
        // as its replace flag.
        bool replaces = Directory.Exists(profileStore.GetProfileDirectory(candidate.PlayerId));
        if (replaces)
        {
            var decision = MessageDialog.Show(this, "Replace your profile?",
                $"PlayerID {candidate.PlayerId} already has a profile on this PC. The imported one replaces it; " +
                $"the current one is moved to {Theme.ShortPath(Path.Combine(profileStore.Root, "backups"))}.",
                MessageKind.Question, "Replace", "Cancel");
            // Any result other than OK, including closing the message box, leaves the dialog open
            // without importing.
            if (decision != DialogResult.OK)
            {
                return;
            }
        }

        try
        {
            // scannedPath was set by the same Scan call that opened this page, so it is not null
            // here.
            var report = ProfileImport.Import(profileStore, candidate, nicknameBox.Text, scannedPath!, replaces);
            ImportedFileCount = report.Files.Count;
            // Rather than being built in this dialog, the profile is read back from the store as
            // its current profile.
            ImportedProfile = profileStore.LoadCurrent();
        }
        catch (Exception failure) when (failure is ProfileImportException or ProfileStoreException)
        {
            MessageDialog.Show(this, "Import failed", failure.Message + "\n\nNothing was changed.",
                MessageKind.Error, "OK");
            return;
        }

        // Setting DialogResult closes the modal form. This is the only path that sets
        // ImportedProfile and ImportedFileCount.
        DialogResult = DialogResult.OK;
    }

    /// <summary>A simple checklist of the things an import picks up.</summary>
    private sealed class InfoList : ThemedControl
    {
        public string[] Lines { get; set; } = [];

        public InfoList() => BackColor = Theme.Background;

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            var icon = Theme.IconFont(9f);
            var font = Theme.Font(9f);
            // Rows are 26 units tall after DPI scaling. The check icon sits in a 20-unit column,
            // and the text starts at 24.
            int rowHeight = (int)Dpi(26f);
            for (int index = 0; index < Lines.Length; index++)
            {
                int y = index * rowHeight;
                // When no icon font is available, only the text is drawn, at the same indent.
                if (icon is not null)
                {
                    TextRenderer.DrawText(g, "\uE73E", icon, new Rectangle(0, y, (int)Dpi(20f), rowHeight),
                        Theme.Success, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }

                // Lines wider than the remaining width are cut with an ellipsis instead of
                // wrapping.
                TextRenderer.DrawText(g, Lines[index], font, new Rectangle((int)Dpi(24f), y, Width - (int)Dpi(24f), rowHeight),
                    Theme.TextMuted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
    }

    /// <summary>The players listed in a bgData folder, one selectable row each.</summary>
    private sealed class CandidateList : Panel
    {
        /// <summary>
        /// The candidate currently chosen, or null; the rows only mirror it.
        /// </summary>
        private ImportCandidate? selected;
        private readonly List<CandidateRow> rows = new();

        public CandidateList()
        {
            AutoScroll = true;
            BackColor = Theme.Background;
        }

        public event EventHandler? SelectionChanged;

        public ImportCandidate? Selected
        {
            get => selected;
            set
            {
                // Every row's flag is recomputed with ==, so at most the matching rows show as
                // selected, and the matching row is scrolled into view.
                selected = value;
                foreach (var row in rows)
                {
                    row.Selected = row.Candidate == value;
                    if (row.Selected)
                    {
                        ScrollControlIntoView(row);
                    }
                }

                // Raised on every assignment, even when the value is unchanged, for example when
                // the already-selected row is clicked again.
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Rebuilds the rows from scratch: old rows are removed and disposed before the new ones
        /// are laid out.
        /// </summary>
        public void SetCandidates(ImportScan scan, int currentPlayerId)
        {
            SuspendLayout();
            foreach (var row in rows)
            {
                Controls.Remove(row);
                row.Dispose();
            }
            rows.Clear();

            float factor = Theme.ScaleFactor;
            int rowHeight = (int)(52 * factor);
            int rowSpacing = (int)(6 * factor);
            // Rows are narrowed when they will overflow. At scale factor 1 each row takes 52 + 6 =
            // 58 px; with a 176 px client height, three rows (174 px) use the full width, while
            // four (232 px) subtract the scroll bar width plus 4 px.
            int width = ClientSize.Width - (scan.Candidates.Count * (rowHeight + rowSpacing) > ClientSize.Height
                ? SystemInformation.VerticalScrollBarWidth + (int)(4 * factor)
                : 0);
            for (int index = 0; index < scan.Candidates.Count; index++)
            {
                var candidate = scan.Candidates[index];
                var row = new CandidateRow(
                    candidate,
                    candidate.PlayerId == scan.OwnerPlayerId ? scan.OwnerNickname : null,
                    candidate.PlayerId == currentPlayerId)
                {
                    Bounds = new Rectangle(0, index * (rowHeight + rowSpacing), width, rowHeight)
                };
                // Clicking a row routes through the Selected setter, which updates every row and
                // raises SelectionChanged.
                row.Click += (sender, _) => Selected = ((CandidateRow)sender!).Candidate;
                rows.Add(row);
                Controls.Add(row);
            }

            ResumeLayout();
        }
    }

    /// <summary>One player in a bgData folder: the PlayerID, what identifies it, and what it holds.</summary>
    private sealed class CandidateRow : ThemedControl
    {
        private readonly string? ownerNickname;
        private readonly bool isCurrent;
        /// <summary>
        /// Set only through the Selected property, which repaints the row.
        /// </summary>
        private bool selected;
        /// <summary>
        /// Tracked by the mouse enter and leave overrides; it only affects the fill of an
        /// unselected row.
        /// </summary>
        private bool hovered;

        public CandidateRow(ImportCandidate candidate, string? ownerNickname, bool isCurrent)
        {
            Candidate = candidate;
            this.ownerNickname = ownerNickname;
            this.isCurrent = isCurrent;
            BackColor = Theme.Background;
            Cursor = Cursors.Hand;
        }

        public ImportCandidate Candidate { get; }

        public bool Selected
        {
            get => selected;
            set
            {
                selected = value;
                Invalidate();
            }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            hovered = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hovered = false;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            PaintParentBackground(g);
            PrepareGraphics(g);

            // Inset by half a pixel and shrunk by 1.5 so the 1 to 1.5 px border lands on whole
            // pixels inside the control.
            var bounds = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (var path = Theme.RoundedRectangle(bounds, Dpi(8f)))
            {
                // Fill priority is selected, then hovered, then plain surface.
                using var fill = new SolidBrush(selected
                    ? Theme.Blend(Theme.Surface, Theme.Accent, 0.12f)
                    : hovered ? Theme.SurfaceRaised : Theme.Surface);
                g.FillPath(fill, path);
                using var border = new Pen(selected ? Theme.Accent : Theme.Border, selected ? 1.5f : 1f);
                g.DrawPath(border, path);
            }

            // Radio-style marker on the left.
            float marker = Dpi(16f);
            // The 16-unit ring is centred vertically; when selected, a dot inset by 4 units on
            // each side fills it.
            var markerRect = new RectangleF(Dpi(16f), (Height - marker) / 2f, marker, marker);
            using (var ring = new Pen(selected ? Theme.Accent : Theme.BorderStrong, Dpi(1.5f)))
            {
                g.DrawEllipse(ring, markerRect);
            }

            if (selected)
            {
                using var dot = new SolidBrush(Theme.Accent);
                g.FillEllipse(dot, RectangleF.Inflate(markerRect, -Dpi(4f), -Dpi(4f)));
            }

            int textX = (int)Dpi(46f);
            var idFont = Theme.MonoFont(12.5f);
            var idSize = TextRenderer.MeasureText(g, Candidate.PlayerId.ToString(), idFont, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            int topY = (int)Dpi(7f);
            TextRenderer.DrawText(g, Candidate.PlayerId.ToString(), idFont, new Point(textX, topY),
                Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

            // Badges are chained left to right: each DrawBadge call returns the x at which the
            // next badge starts.
            int badgeX = textX + idSize.Width + (int)Dpi(12f);
            if (ownerNickname is not null)
            {
                // An empty owner nickname gives just "This folder's player", without the
                // separator.
                badgeX = DrawBadge(g, $"This folder's player{(ownerNickname.Length > 0 ? " · " + ownerNickname : "")}", Theme.AccentText, badgeX, topY + (int)Dpi(1f));
            }

            if (isCurrent)
            {
                DrawBadge(g, "Your current PlayerID", Theme.Neutral, badgeX, topY + (int)Dpi(1f));
            }

            // Pluralises on the private file count, so 1 gives "1 stats file" and 2 gives "2 stats
            // files".
            string detail = $"{Candidate.PrivateFiles.Count} stats file{(Candidate.PrivateFiles.Count == 1 ? "" : "s")}  ·  " +
                            (Candidate.PublicFiles.Count > 0 ? "public profile" : "no public profile");
            TextRenderer.DrawText(g, detail, Theme.Font(8.75f), new Point(textX, topY + idSize.Height + (int)Dpi(2f)),
                Theme.TextMuted, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }

        private int DrawBadge(Graphics g, string text, Color color, int x, int y)
        {
            var font = Theme.SemiboldFont(7.75f);
            var textSize = TextRenderer.MeasureText(g, text, font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            // The chip is padded by 14 units in width and 6 in height around the measured text,
            // and the text is centred inside it.
            var chip = new RectangleF(x, y, textSize.Width + Dpi(14f), textSize.Height + Dpi(6f));
            using (var path = Theme.RoundedRectangle(chip, Dpi(4f)))
            {
                using var fill = new SolidBrush(Theme.Blend(Theme.Surface, color, 0.18f));
                g.FillPath(fill, path);
                using var border = new Pen(Theme.WithAlpha(color, 150), 1f);
                g.DrawPath(border, path);
            }

            TextRenderer.DrawText(g, text, font, Rectangle.Round(chip), Theme.Blend(color, Theme.Text, 0.35f),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // Returns the chip's right edge plus an 8-unit gap, as the x for a following badge.
            return (int)(chip.Right + Dpi(8f));
        }
    }
}
