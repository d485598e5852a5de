/*
 * Drives the three dialogs through their real controls. Each test shows the form, finds controls
 * by type or exact text in the control tree, sets text and clicks, then checks labels, enabled
 * states, DialogResult and the resulting profile or settings. Click asserts that the control is
 * enabled and visible first, so clicking a disabled button fails the test instead of doing
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using cyteRa.Core;
using cyteRa.Ui;
using Xunit;

namespace cyteRa.Tests
{
    /// <summary>Each dialog shown and driven through its own controls, as a user would.</summary>
    public class DialogTests
    {
        /// <summary>
        /// Walks the tree depth first and yields each child before its own descendants, so indexes,
        /// First and Last over the results follow the order in which the dialogs add their
        /// controls.
        /// </summary>
        static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

        /// <summary>
        /// Single throws when there is no control of the type with exactly that text, or more than
        /// one.
        /// </summary>
        static T Find<T>(Form form, string text) where T : Control => All(form).OfType<T>().Single(c => c.Text == text);

        /// <summary>A mouse click: buttons through PerformClick, chips and switches through their Click event.</summary>
        static void Click(Control control)
        {
            Assert.True(control.Enabled && control.Visible);
            // Other controls get the protected OnClick through reflection, which raises Click the
            // way a mouse click does.
            if (control is IButtonControl button) button.PerformClick();
            else typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void ChangePlayerIdHintsAndSwitchesToAKnownOrNewProfile()
        {
            using var temp = new TempFolder();
            var store = new ProfileStore(temp.Path);
            store.Save(ProfileStore.NewProfile(2040000000, "Used Before", "manual"));
            PlayerProfile current = store.SwitchTo(2012345678, "Current");

            using var dialog = new ChangePlayerIdDialog(store, current, "New Name");
            dialog.Show();
            InputBox idBox = All(dialog).OfType<InputBox>().Single();
            NeonButton switchButton = Find<NeonButton>(dialog, "Switch");
            Label hint = Find<Label>(dialog, "A positive whole number");
            // Each row is typed in turn, and the hint, the Switch button's state and the error
            // frame are checked. Non-digits are an error, the current ID and an empty box disable
            // Switch, and both a new ID and a known ID enable it.
            foreach ((string typed, string text, bool enabled, bool error) in new[]
            {
                ("12a", "Only digits, 1 to 2147483647", false, true),
                ("2012345678", "That's your current PlayerID", false, false),
                ("2050000000", "A new profile is created for this ID", true, false),
                ("", "A positive whole number", false, false),
                ("2040000000", "You used this ID before: its profile is reused", true, false),
            })
            {
                idBox.Text = typed;
                Assert.Equal((text, enabled, error), (hint.Text, switchButton.Enabled, idBox.Error));
            }

            // The last ID typed, 2040000000, is the saved one, so Switch reuses its profile with
            // the nickname 'Used Before' rather than 'New Name'.
            Click(switchButton);
            Assert.Equal(DialogResult.OK, dialog.DialogResult);
            Assert.Equal((2040000000, "Used Before"), (dialog.SelectedProfile.PlayerId, dialog.SelectedProfile.Nickname));

            using var second = new ChangePlayerIdDialog(store, dialog.SelectedProfile, "New Name");
            second.Show();
            // A new ID creates a profile with the dialog's nickname and makes it the store's
            // current profile.
            All(second).OfType<InputBox>().Single().Text = "2050000000";
            Click(Find<NeonButton>(second, "Switch"));
            Assert.Equal("New Name", second.SelectedProfile.Nickname);
            Assert.Equal(2050000000, store.LoadCurrent().PlayerId);
        }

        [Fact]
        public void ImportScansAFolderAndImportsTheOwnersProfile()
        {
            using var temp = new TempFolder();
            string old = ImportTests.MakeBackup(temp);
            var store = new ProfileStore(Path.Combine(temp.Path, "bgT5"));
            PlayerProfile current = store.SwitchTo(2012345678, "Current");

            using var dialog = new ImportProfileDialog(store, current);
            dialog.Show();
            // A missing folder gives a message label and puts the first InputBox into its error
            // state.
            dialog.ShowScan(Path.Combine(temp.Path, "nowhere"));
            Assert.Single(All(dialog).OfType<Label>(), l => l.Text.StartsWith("The folder ") && l.Text.EndsWith(" doesn't exist."));
            Assert.True(All(dialog).OfType<InputBox>().First().Error);

            // Enter on the focused Find players: the form clicks it on key down, the button gets the key up.
            NeonButton find = Find<NeonButton>(dialog, "Find players");
            All(dialog).OfType<InputBox>().First().Text = old;
            Click(find);
            // DialogResult staying None shows that the key up reaching the button after the click
            // does not close the dialog.
            typeof(Control).GetMethod("OnKeyUp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(find, new object[] { new KeyEventArgs(Keys.Enter) });
            Assert.Equal(DialogResult.None, dialog.DialogResult);
            Assert.NotNull(Find<Label>(dialog, $"2 players found in {Path.Combine(old, "bgData")}. Pick yours."));
            InputBox nickname = All(dialog).OfType<InputBox>().Last();
            // The nickname box is the last InputBox and is filled in from the scanned owner's
            // profile.
            Assert.Equal("OldTimer", nickname.Text);
            NeonButton import = Find<NeonButton>(dialog, "Import");
            nickname.Text = "ab";
            // A two-letter nickname disables Import.
            Assert.False(import.Enabled);
            nickname.Text = "Old Timer";

            Click(import);
            Assert.Equal(DialogResult.OK, dialog.DialogResult);
            // The import keeps the old PlayerID and takes the edited nickname; the 3 files come
            // from the backup made by ImportTests.MakeBackup.
            Assert.Equal((2011111111, "Old Timer", 3), (dialog.ImportedProfile.PlayerId, dialog.ImportedProfile.Nickname, dialog.ImportedFileCount));
        }

        [Fact]
        public void DedicatedServerSettingsReachStartAndAMissingOwnConfigBlocksIt()
        {
            using var temp = new TempFolder();
            temp.File("zone/Common/mp_array.ff", "");
            temp.File("zone/Common/mp_nuked.ff", "");
            var settings = new DedicatedServerSettings { BotsPerTeam = 2 };

            using var dialog = new DedicatedServerDialog(settings, temp.Path, false, false);
            dialog.Show();
            InputBox[] boxes = All(dialog).OfType<InputBox>().ToArray();
            // Picking the boxes by index depends on the order in which the dialog adds them: bots
            // third, port fourth, password fifth.
            InputBox bots = boxes[2], port = boxes[3], password = boxes[4];
            Assert.True(bots.Enabled && Find<ChipButton>(dialog, "Veteran").Enabled);
            // Choosing Free-for-All disables the bot count and the difficulty chips and shows a
            // note.
            Click(Find<ChipButton>(dialog, "Free-for-All"));
            Assert.False(bots.Enabled || Find<ChipButton>(dialog, "Veteran").Enabled);
            Assert.NotNull(Find<Label>(dialog, "Free-for-All has no bots."));

            Click(Find<ChipButton>(dialog, "Nuketown"));
            port.Text = "28001";
            password.Text = "secret";
            Click(Find<NeonButton>(dialog, "Start server"));
            Assert.Equal(DialogResult.OK, dialog.DialogResult);
            // Start writes back into the same settings object: mode dm, only the clicked map, the
            // typed port and password, and bots set to 0.
            Assert.Equal(("dm", "mp_nuked", 28001, "secret", 0), (settings.Mode, settings.Maps.Single(), settings.Port, settings.Password, settings.BotsPerTeam));

            // The second dialog reuses those settings and is told that the LAN service exists and
            // that no host is set.
            using var own = new DedicatedServerDialog(settings, temp.Path, true, true);
            own.Show();
            // Turning on the own server.cfg while the folder has none disables Start and the
            // generated fields, such as the password box.
            Click(All(own).OfType<ToggleSwitch>().Single(t => t.AccessibleName == "Use my own server.cfg"));
            Assert.False(Find<NeonButton>(own, "Start server").Enabled);
            Assert.False(Find<InputBox>(own, "secret").Enabled);
            Assert.NotNull(Find<Label>(own, "There is no main\\server.cfg in the game folder."));
        }
    }
}
