/*
 * Builds a two-column form of input boxes, chips and switches from a DedicatedServerSettings
 * object and the maps installed in the game folder, and later writes the chosen values back into
 * that same object. Every handler whose change affects other controls ends in UpdateState, which
 * works out enabled states, hint texts and the Start button again from the current controls
 * instead of from stored flags. Apply is the one place where typed values are parsed and clamped;
 * Start and CopyConfig both call it first, so copying also overwrites the settings object.
 * UpdateState reads controls created late in the constructor, so it may only run once all of them
 * exist.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using cyteRa.Core;
using cyteRa.Ui;

namespace cyteRa
{
    /// <summary>
    /// The "Dedicated server" dialog: game mode, map rotation and the like, chosen with chips and
    /// switches. The same settings can be copied out as a ready-made server.cfg, and a player can
    /// hand the launcher an own config instead when the generated ones are not enough.
    /// </summary>
    internal sealed class DedicatedServerDialog : ThemedForm
    {
        /// <summary>
        /// Dialog width in layout units, used for full-width rows and handed to EndLayout;
        /// left-column controls must end before RightColumn, e.g. a 380-wide box at Inset 24 ends
        /// at 404.
        /// </summary>
        private const int Width96 = 860;
        private const int Inset = 24;
        private const int RightColumn = 430;

        private readonly DedicatedServerSettings settings;
        private readonly string gameDirectory;
        private readonly List<MapInfo> installedMaps;
        private readonly InputBox nameBox;
        private readonly InputBox maxPlayersBox;
        private readonly InputBox botsBox;
        private readonly InputBox portBox;
        private readonly InputBox passwordBox;
        private readonly ToggleSwitch hardcoreToggle;
        private readonly ToggleSwitch shuffleToggle;
        private readonly ToggleSwitch hostmodeToggle;
        private readonly bool offerHostmode;
        private readonly ToggleSwitch ownConfigToggle;
        private readonly Label ownConfigInfo;
        private readonly Label botsHint;
        private readonly Label mapsHint;
        private readonly NeonButton startButton;

        /// <summary>
        /// Mode and difficulty chips act as single-choice groups and map chips as independent
        /// toggles; generatedSettings holds the controls that the own-config switch disables as a
        /// block.
        /// </summary>
        private readonly List<ChipButton> modeChips = new List<ChipButton>();
        private readonly List<ChipButton> mapChips = new List<ChipButton>();
        private readonly List<ChipButton> difficultyChips = new List<ChipButton>();
        private readonly List<Control> generatedSettings = new List<Control>();

        public DedicatedServerDialog(DedicatedServerSettings settings, string gameDirectory,
            bool offerHostmode, bool suggestHostmode)
        {
            this.settings = settings;
            this.gameDirectory = gameDirectory;
            this.offerHostmode = offerHostmode;
            // Read once per dialog: the map chips and the map list handed to the config builder
            // both come from this snapshot.
            installedMaps = ServerCatalog.InstalledMaps(gameDirectory);

            Text = "Dedicated server";
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;

            BeginLayout();

            Controls.Add(CreateLabel("Dedicated server", Theme.SemiboldFont(14f), Theme.Text, new Rectangle(Inset, 20, 500, 30), Theme.Background));
            Label intro = CreateLabel(
                "Runs BlackOpsMP.exe as a server on this PC. It logs in to the LAN service and starts the first map "
                + "right away, so players can join it from Multiplayer.",
                Theme.Font(9f), Theme.TextMuted, new Rectangle(Inset, 52, Width96 - 2 * Inset, 20), Theme.Background);
            Controls.Add(intro);

            // ---- left column: identity and basic rules ---------------------------------------
            Controls.Add(Caption("Server name", Inset, 88, 380));
            nameBox = new InputBox { Bounds = new Rectangle(Inset, 106, 380, 34), BackColor = Theme.Background, MaxLength = 64, Text = settings.Hostname };
            Controls.Add(nameBox);
            generatedSettings.Add(nameBox);

            Controls.Add(Caption("Game mode", Inset, 152, 380));
            const int gap = 7;
            const int chipWidth = 122;
            // Three chips per row, 129 units apart and 38 units per row; mode 4, for example,
            // lands in column 1, row 1, at x 153, y 208. If no mode code equals settings.Mode,
            // none starts checked and UpdateState checks the first.
            for (int mode = 0; mode < ServerCatalog.Modes.Count; mode++)
            {
                GameModeInfo info = ServerCatalog.Modes[mode];
                ChipButton chip = new ChipButton
                {
                    Text = info.Name, Value = info, BackColor = Theme.Background,
                    Bounds = new Rectangle(Inset + (mode % 3) * (chipWidth + gap), 170 + (mode / 3) * 38, chipWidth, 32),
                    Checked = info.Code == settings.Mode,
                };
                // chip is declared inside the loop body, so each delegate captures its own chip
                // rather than the last one.
                chip.Click += delegate { SelectMode((GameModeInfo)chip.Value); };
                modeChips.Add(chip);
                Controls.Add(chip);
                generatedSettings.Add(chip);
            }

            hardcoreToggle = new ToggleSwitch { Bounds = new Rectangle(Inset, 328, 44, 24), BackColor = Theme.Background, Checked = settings.Hardcore, AccessibleName = "Hardcore" };
            // The handler itself flips the switch; the same pattern is used for every toggle in
            // the dialog.
            hardcoreToggle.Click += delegate { hardcoreToggle.Checked = !hardcoreToggle.Checked; };
            Controls.Add(hardcoreToggle);
            Controls.Add(CreateLabel("Hardcore", Theme.Font(9.5f), Theme.Text, new Rectangle(Inset + 54, 330, 200, 20), Theme.Background));
            generatedSettings.Add(hardcoreToggle);

            Controls.Add(Caption("Max players", Inset, 366, 96));
            maxPlayersBox = new InputBox
            {
                Bounds = new Rectangle(Inset, 384, 84, 34), BackColor = Theme.Background, Monospace = true, MaxLength = 2,
                Text = settings.MaxPlayers.ToString(CultureInfo.InvariantCulture),
            };
            Controls.Add(maxPlayersBox);
            generatedSettings.Add(maxPlayersBox);

            Controls.Add(Caption("Bots per team", Inset + 100, 366, 96));
            botsBox = new InputBox
            {
                Bounds = new Rectangle(Inset + 100, 384, 84, 34), BackColor = Theme.Background, Monospace = true, MaxLength = 2,
                Text = settings.BotsPerTeam.ToString(CultureInfo.InvariantCulture),
            };
            // Only this box reacts to typing, because the difficulty chips are enabled only while
            // its parsed value is above zero. The handler is attached after Text is set, so the
            // initial value does not run UpdateState before the other controls exist.
            botsBox.TextChanged += delegate { UpdateState(); };
            Controls.Add(botsBox);
            generatedSettings.Add(botsBox);

            Controls.Add(Caption("Port", Inset + 200, 366, 96));
            portBox = new InputBox
            {
                Bounds = new Rectangle(Inset + 200, 384, 96, 34), BackColor = Theme.Background, Monospace = true, MaxLength = 5,
                Text = settings.Port.ToString(CultureInfo.InvariantCulture),
            };
            Controls.Add(portBox);

            Controls.Add(Caption("Bot difficulty", Inset, 430, 380));
            string[] difficulties = DedicatedServerSettings.BotDifficulties;
            const int difficultyGap = 8;
            const int difficultyWidth = 89;
            // Chips sit 97 units apart, so the fourth starts at 315 and ends at 404, the same
            // right edge as the 380-wide boxes.
            for (int difficulty = 0; difficulty < difficulties.Length; difficulty++)
            {
                string code = difficulties[difficulty];
                ChipButton chip = new ChipButton
                {
                    Text = DifficultyName(code), Value = code, BackColor = Theme.Background,
                    Bounds = new Rectangle(Inset + difficulty * (difficultyWidth + difficultyGap), 448, difficultyWidth, 30),
                    Checked = code == settings.BotDifficulty,
                };
                // Makes the clicked chip the only checked one without calling UpdateState; if
                // settings.BotDifficulty matches no code, none is checked and Apply falls back to
                // "normal".
                chip.Click += delegate
                {
                    foreach (ChipButton other in difficultyChips) other.Checked = other == chip;
                };
                difficultyChips.Add(chip);
                Controls.Add(chip);
            }

            botsHint = CreateLabel("", Theme.Font(8.25f), Theme.TextDim, new Rectangle(Inset, 482, 380, 18), Theme.Background);
            Controls.Add(botsHint);

            Controls.Add(Caption("Password (optional)", Inset, 506, 200));
            // A null password is shown as empty; Apply later stores the text without trimming,
            // unlike the server name.
            passwordBox = new InputBox { Bounds = new Rectangle(Inset, 524, 200, 34), BackColor = Theme.Background, MaxLength = 32, Text = settings.Password ?? "" };
            Controls.Add(passwordBox);
            generatedSettings.Add(passwordBox);

            // ---- right column: maps, shuffle, hostmode ---------------------------------------
            Controls.Add(Caption("Maps", RightColumn, 88, 260));
            NeonButton allMaps = new NeonButton { Text = "All", Style = NeonButtonStyle.Ghost, BackColor = Theme.Background, Bounds = new Rectangle(Width96 - Inset - 136, 82, 64, 26) };
            allMaps.Click += delegate { SetAllMaps(true); };
            Controls.Add(allMaps);
            generatedSettings.Add(allMaps);
            NeonButton noMaps = new NeonButton { Text = "None", Style = NeonButtonStyle.Ghost, BackColor = Theme.Background, Bounds = new Rectangle(Width96 - Inset - 66, 82, 66, 26) };
            noMaps.Click += delegate { SetAllMaps(false); };
            Controls.Add(noMaps);
            generatedSettings.Add(noMaps);

            // One tooltip instance serves the map chips and the copy button.
            ToolTip mapTips = new ToolTip();
            const int mapGap = 8, mapsPerRow = 3, chipHeight = 30;
            // Same grid idea as the mode chips: three 130-wide chips per row, 138 units apart,
            // rows 36 units high.
            for (int index = 0; index < installedMaps.Count; index++)
            {
                MapInfo map = installedMaps[index];
                ChipButton chip = new ChipButton
                {
                    Text = map.Name, Value = map, BackColor = Theme.Background,
                    Bounds = new Rectangle(RightColumn + (index % mapsPerRow) * (130 + mapGap), 112 + (index / mapsPerRow) * (chipHeight + 6), 130, chipHeight),
                    Checked = settings.Maps.Contains(map.Code),
                };
                chip.Click += delegate
                {
                    chip.Checked = !chip.Checked;
                    UpdateState();
                };
                // DLC maps add their pack and a note that every player needs it; other maps show
                // only their code.
                mapTips.SetToolTip(chip, map.Code + (map.IsDlc ? "  ·  " + map.Pack + " map pack: every player needs it" : ""));
                mapChips.Add(chip);
                Controls.Add(chip);
                generatedSettings.Add(chip);
            }

            // Row count is a ceiling division: 7 maps give (7 + 2) / 3 = 3 rows, so the bottom is
            // 112 + 108 = 220; with no maps it stays at 112.
            int mapsBottom = 112 + (installedMaps.Count + mapsPerRow - 1) / mapsPerRow * (chipHeight + 6);
            mapsHint = CreateLabel("", Theme.Font(8.25f), Theme.TextDim, new Rectangle(RightColumn, mapsBottom + 4, Width96 - RightColumn - Inset, 18), Theme.Background);
            Controls.Add(mapsHint);

            shuffleToggle = new ToggleSwitch { Bounds = new Rectangle(RightColumn, mapsBottom + 30, 44, 24), BackColor = Theme.Background, Checked = settings.Shuffle, AccessibleName = "Shuffle maps" };
            shuffleToggle.Click += delegate { shuffleToggle.Checked = !shuffleToggle.Checked; };
            Controls.Add(shuffleToggle);
            Controls.Add(CreateLabel("Shuffle the map order", Theme.Font(9.5f), Theme.Text, new Rectangle(RightColumn + 54, mapsBottom + 32, 300, 20), Theme.Background));
            generatedSettings.Add(shuffleToggle);

            // The switch is neither visible nor checked unless hostmode is offered, and
            // StartHostmode checks offerHostmode again.
            hostmodeToggle = new ToggleSwitch
            {
                Bounds = new Rectangle(RightColumn, mapsBottom + 66, 44, 24),
                BackColor = Theme.Background,
                Checked = offerHostmode && suggestHostmode,
                Visible = offerHostmode,
                AccessibleName = "Also run Hostmode",
            };
            hostmodeToggle.Click += delegate { hostmodeToggle.Checked = !hostmodeToggle.Checked; };
            Controls.Add(hostmodeToggle);
            Label hostmodeLabel = CreateLabel("Also run Hostmode (the LAN service) on this PC", Theme.Font(9.5f), Theme.Text,
                new Rectangle(RightColumn + 54, mapsBottom + 68, 360, 20), Theme.Background);
            hostmodeLabel.Visible = offerHostmode;
            Controls.Add(hostmodeLabel);

            // ---- the own-config escape hatch, and the buttons -------------------------------
            int separatorY = Math.Max(570, mapsBottom + 104);
            Controls.Add(CreateSeparator(new Rectangle(Inset, separatorY, Width96 - 2 * Inset, 1)));
            ownConfigToggle = new ToggleSwitch { Bounds = new Rectangle(Inset, separatorY + 16, 44, 24), BackColor = Theme.Background, Checked = settings.OwnConfig, AccessibleName = "Use my own server.cfg" };
            ownConfigToggle.Click += delegate { ownConfigToggle.Checked = !ownConfigToggle.Checked; UpdateState(); };
            Controls.Add(ownConfigToggle);
            Controls.Add(CreateLabel("Use my own server.cfg instead (main\\server.cfg in the game folder)", Theme.Font(9.5f), Theme.Text,
                new Rectangle(Inset + 54, separatorY + 18, 600, 20), Theme.Background));
            // Room for about three lines of problem text, since AutoEllipsis is off and the
            // warnings from OwnConfigCheck are joined into one string.
            ownConfigInfo = CreateLabel("", Theme.Font(8.5f), Theme.TextMuted, new Rectangle(Inset + 54, separatorY + 42, Width96 - 2 * Inset - 54, 52), Theme.Background);
            ownConfigInfo.AutoEllipsis = false;
            Controls.Add(ownConfigInfo);

            // The info label ends 94 units below the separator, so the action bar starts just
            // beneath it; its bottom becomes the form height in EndLayout.
            int actionsTop = separatorY + 104;
            int actionsHeight = 64;
            Panel actions = new Panel { Bounds = new Rectangle(0, actionsTop, Width96, actionsHeight), BackColor = Theme.Surface };
            Controls.Add(actions);
            NeonButton copyButton = new NeonButton { Text = "Copy as server.cfg", Icon = "\uE8C8", Style = NeonButtonStyle.Ghost, BackColor = Theme.Surface, Bounds = new Rectangle(16, 14, 180, 36) };
            copyButton.Click += delegate { CopyConfig(); };
            actions.Controls.Add(copyButton);
            generatedSettings.Add(copyButton);
            mapTips.SetToolTip(copyButton, "The same settings as a server.cfg, to edit by hand");

            startButton = new NeonButton { Text = "Start server", Icon = "\uE968", Style = NeonButtonStyle.Primary, BackColor = Theme.Surface, Bounds = new Rectangle(Width96 - Inset - 150, 14, 150, 36) };
            startButton.Click += delegate { Start(); };
            actions.Controls.Add(startButton);

            // Placed relative to the Start button, 12 units to its left; closing with Cancel skips
            // Apply, so the settings stay as they were unless Copy already ran.
            NeonButton cancelButton = new NeonButton { Text = "Cancel", DialogResult = DialogResult.Cancel, BackColor = Theme.Surface, Bounds = new Rectangle(startButton.Left - 12 - 100, 14, 100, 36) };
            actions.Controls.Add(cancelButton);

            AcceptButton = startButton;
            CancelButton = cancelButton;
            ActiveControl = startButton;

            EndLayout(Width96, actions.Bottom);
            // Runs last, once every control it reads has been created, to set the first hints and
            // enabled states.
            UpdateState();
        }

        /// <summary>
        /// Any code that is not listed, "normal" included, is shown as "Regular".
        /// </summary>
        private static string DifficultyName(string difficulty)
        {
            switch (difficulty)
            {
                case "easy": return "Recruit";
                case "hard": return "Hardened";
                case "fu": return "Veteran";
                default: return "Regular";
            }
        }

        /// <summary>True when the player asked for hostmode to be started as well; read after the dialog closed with OK.</summary>
        public bool StartHostmode => offerHostmode && hostmodeToggle.Checked;

        private Label Caption(string text, int x, int y, int width)
            => CreateLabel(text, Theme.Font(8.5f), Theme.TextMuted, new Rectangle(x, y, width, 18), Theme.Background);

        /// <summary>
        /// First throws when no chip is checked; UpdateState and SelectMode keep exactly one mode
        /// chip checked so this read is always satisfied.
        /// </summary>
        private GameModeInfo SelectedMode => (GameModeInfo)modeChips.First(c => c.Checked).Value;

        private void SelectMode(GameModeInfo mode)
        {
            // Checks only the chip whose Value is the clicked mode, which gives radio-button
            // behaviour.
            foreach (ChipButton chip in modeChips)
                chip.Checked = chip.Value == mode;
            UpdateState();
        }

        private void SetAllMaps(bool selected)
        {
            foreach (ChipButton chip in mapChips)
                chip.Checked = selected;
            UpdateState();
        }

        /// <summary>Greys things out that do not apply: bots on a mode without teams, everything but "Copy" with an own config.</summary>
        private void UpdateState()
        {
            // Ensures a mode is selected before SelectedMode is read below.
            if (!modeChips.Any(c => c.Checked))
                modeChips[0].Checked = true;

            bool ownConfig = ownConfigToggle.Checked;
            // The block disable runs first; botsBox and the difficulty chips are then set
            // separately, because they also depend on the mode and the bot count.
            foreach (Control control in generatedSettings)
                control.Enabled = !ownConfig;

            bool teams = SelectedMode.Teams;
            botsBox.Enabled = !ownConfig && teams;
            foreach (ChipButton chip in difficultyChips)
                chip.Enabled = !ownConfig && teams && BotsPerTeam() > 0;
            botsHint.Text = teams ? "Bots fill the teams; they use player slots." : SelectedMode.Name + " has no bots.";

            int chosen = mapChips.Count(c => c.Checked);
            int fromDlc = mapChips.Count(c => c.Checked && ((MapInfo)c.Value).IsDlc);
            // With four maps chosen, one from a pack, the text reads "4 maps  ·  1 from map packs:
            // every player needs them".
            mapsHint.Text = chosen == 0
                ? "No map chosen: all installed maps are used."
                : chosen + (chosen == 1 ? " map" : " maps") + (fromDlc > 0 ? "  ·  " + fromDlc + " from map packs: every player needs them" : "");

            if (ownConfig)
            {
                // The file is checked again on every UpdateState while own config is on; problems
                // only colour and fill the info text, and Start is disabled only when the file
                // does not exist.
                OwnConfigCheck check = OwnConfigCheck.Run(gameDirectory);
                ownConfigInfo.ForeColor = check.Problems.Count > 0 ? Theme.Warning : Theme.TextMuted;
                ownConfigInfo.Text = check.Problems.Count > 0
                    ? string.Join("  ", check.Problems)
                    : "server.cfg looks fine." + (check.StartsMap ? "" : " The launcher adds map_rotate, so the first map starts right away.");
                startButton.Enabled = check.Exists;
            }
            else
            {
                ownConfigInfo.ForeColor = Theme.TextDim;
                ownConfigInfo.Text = "For your own settings: \"Copy as server.cfg\" gives a starting point. The launcher still binds the server to your network and starts the first map.";
                startButton.Enabled = true;
            }
        }

        /// <summary>
        /// NumberStyles.None rejects signs and inner spaces after the trim, so "-3" gives 0; larger
        /// values are capped, so "20" gives 12.
        /// </summary>
        private int BotsPerTeam()
            => int.TryParse(botsBox.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int bots) ? Math.Min(bots, 12) : 0;

        /// <summary>Copies the dialog state into the settings object.</summary>
        private void Apply()
        {
            // Order does not matter here except that SelectedMode relies on a checked mode chip,
            // which UpdateState has already ensured.
            settings.Hostname = nameBox.Text.Trim();
            settings.Mode = SelectedMode.Code;
            settings.Hardcore = hardcoreToggle.Checked;
            settings.Maps = mapChips.Where(c => c.Checked).Select(c => ((MapInfo)c.Value).Code).ToList();
            settings.Shuffle = shuffleToggle.Checked;
            // Clamped to 2..24 with empty or bad text giving 12, e.g. "30" becomes 24 and "1"
            // becomes 2.
            settings.MaxPlayers = int.TryParse(maxPlayersBox.Text.Trim(), out int players) ? Math.Max(2, Math.Min(24, players)) : 12;
            // Modes without teams always store zero bots, whatever the box still shows.
            settings.BotsPerTeam = SelectedMode.Teams ? BotsPerTeam() : 0;
            settings.BotDifficulty = (string)(difficultyChips.FirstOrDefault(c => c.Checked)?.Value ?? "normal");
            // Only 1025..65535 is kept; "80", an empty box or text that is not a number all give
            // 27960.
            settings.Port = int.TryParse(portBox.Text.Trim(), out int port) && port > 1024 && port < 65536 ? port : 27960;
            settings.Password = passwordBox.Text;
            settings.OwnConfig = ownConfigToggle.Checked;
        }

        private void Start()
        {
            Apply();
            // Setting DialogResult on a modal form closes it; the caller then reads settings and
            // StartHostmode.
            DialogResult = DialogResult.OK;
        }

        private void CopyConfig()
        {
            Apply();
            // The installed map codes are passed next to the settings, matching the hint that an
            // empty selection means all installed maps.
            IEnumerable<KeyValuePair<string, string>> lines = DedicatedServerConfig.Build(settings, installedMaps.Select(m => m.Code));
            string text = DedicatedServerConfig.ToConfigFile(lines);
            try
            {
                // Clipboard.SetText throws ExternalException when the clipboard cannot be opened,
                // which the catch below turns into a retry message.
                Clipboard.SetText(text);
                MessageDialog.Show(this, "Copied", "The settings are on the clipboard as a server.cfg. Save them as main\\server.cfg in the game folder and switch on \"Use my own server.cfg\" to start the server with them.", MessageKind.Success);
            }
            catch (ExternalException)
            {
                MessageDialog.Show(this, "Not copied", "The clipboard is busy, try again.", MessageKind.Warning);
            }
        }
    }
}
