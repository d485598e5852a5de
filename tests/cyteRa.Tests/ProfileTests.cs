/*
 * Tests how a player profile comes into being and is kept. It is taken over once from the game's
 * bgset.ini, generated when that file is missing, written back by LegacyBridge and switched
 * between by ID. A damaged profile is rejected with ProfileStoreException rather than replaced.
 * The file also covers launcher settings, which fall back to bgset.ini, and the nickname and
 * player ID rules. Every test works in its own TempFolder.
 */
using System.IO;
using System.Text;
using cyteRa.Core;
using Xunit;

namespace cyteRa.Tests
{
    public class ProfileTests
    {
        [Fact]
        public void StartupTakesOverBgSetIniOnceAndLegacyBridgeWritesItBack()
        {
            using var temp = new TempFolder();
            // An ANSI file, as the game writes it: the other lines keep their bytes.
            Encoding ansi = Encoding.GetEncoding(28591);
            var ini = new BgSetIni(temp.File("game/bgset.ini", ""));
            // GameID has spaces around it: PlayerId gets the trimmed number while LegacyGameId
            // keeps the raw text.
            File.WriteAllText(ini.Path, "Language=fran\u00e7ais\r\nGameID= 2012345678 \r\nNickname=Alpha Dog\r\n", ansi);
            var store = new ProfileStore(Path.Combine(temp.Path, "bgT5"));

            // With no current profile yet, the store takes the ID and nickname from bgset.ini.
            PlayerProfile first = ProfileStartup.LoadOrCreate(store, ini, out ProfileOrigin origin);
            Assert.Equal(ProfileOrigin.MigratedFromBgSetIni, origin);
            Assert.Equal((2012345678, "Alpha Dog", "bgset.ini", " 2012345678 "), (first.PlayerId, first.Nickname, first.Source, first.LegacyGameId));

            // The second start finds the saved profile, so it doesn't migrate again and keeps the
            // first creation time.
            PlayerProfile again = ProfileStartup.LoadOrCreate(store, ini, out origin);
            Assert.Equal(ProfileOrigin.Existing, origin);
            Assert.Equal(first.CreatedAtUtc, again.CreatedAtUtc);

            again.Nickname = "Bravo";
            // On success failedKey is null and error is 0, and GameId goes back without the
            // spaces.
            Assert.True(LegacyBridge.TryWrite(ini, "10.0.0.5", again, out string failedKey, out int error));
            Assert.Equal(("10.0.0.5", "Bravo", "2012345678", null, 0), (ini.Host, ini.Nickname, ini.GameId, failedKey, error));
            // The accented line before the edited keys must read back unchanged in the same
            // encoding.
            Assert.StartsWith("Language=fran\u00e7ais\r\n", File.ReadAllText(ini.Path, ansi));
        }

        [Fact]
        public void StartupGeneratesAnIdWithoutBgSetIni()
        {
            using var temp = new TempFolder();
            var store = new ProfileStore(temp.Path);

            // The ini path points at no file, so there is nothing to migrate from.
            PlayerProfile profile = ProfileStartup.LoadOrCreate(store, new BgSetIni(Path.Combine(temp.Path, "missing.ini")), out ProfileOrigin origin);

            Assert.Equal(ProfileOrigin.Generated, origin);
            // A generated ID falls in the range for new IDs, whose upper bound is exclusive, and
            // becomes the current profile.
            Assert.InRange(profile.PlayerId, PlayerId.NewIdMin, PlayerId.NewIdMaxExclusive - 1);
            Assert.Equal(profile.PlayerId, store.LoadCurrent().PlayerId);
        }

        [Fact]
        public void LegacyBridgeReportsTheKeyAndCodeThatFailed()
        {
            using var temp = new TempFolder();
            // A folder where the file should be can't be written: access denied.
            var ini = new BgSetIni(temp.Path);

            // The write fails at Host, so Host is the first key written, and the system error code
            // is passed back unchanged.
            Assert.False(LegacyBridge.TryWrite(ini, null, ProfileStore.NewProfile(5, null, "manual"), out string failedKey, out int error));
            Assert.Equal(("Host", 5), (failedKey, error));
        }

        [Fact]
        public void SettingsRoundTripAndFallBackToBgSetIniForDamagedOrNewerFiles()
        {
            using var temp = new TempFolder();
            // With no settings file yet, Load takes Host from bgset.ini.
            var ini = new BgSetIni(temp.File("bgset.ini", "Host=192.0.2.7\r\n"));
            var settingsStore = new LauncherSettingsStore(Path.Combine(temp.Path, "bgT5"));

            LauncherSettings settings = settingsStore.Load(ini);
            Assert.Equal("192.0.2.7", settings.Host);
            settings.Host = "lan-host";
            settings.LastUpdateCheck = "2026-12-01T00:00:00.0000000Z";
            settingsStore.Save(settings);
            LauncherSettings loaded = settingsStore.Load(ini);
            Assert.Equal(("lan-host", "2026-12-01T00:00:00.0000000Z"), (loaded.Host, loaded.LastUpdateCheck));

            // Truncated JSON and a newer schemaVersion both make the stored file unusable, so Load
            // falls back to bgset.ini for Host and to defaults elsewhere, such as the dedicated
            // server mode.
            foreach (string stored in new[] { "{\"schemaVersion\":1,\"host\":", "{\"schemaVersion\":2,\"host\":\"newer\"}" })
            {
                File.WriteAllText(settingsStore.Path, stored);
                LauncherSettings fallback = settingsStore.Load(ini);
                Assert.Equal("192.0.2.7", fallback.Host);
                Assert.Equal("tdm", fallback.DedicatedServer.Mode);
            }
        }

        [Fact]
        public void DamagedProfilesAreErrorsNotNewPlayers()
        {
            using var temp = new TempFolder();
            var store = new ProfileStore(temp.Path);
            // current-profile holds the active player's ID as text; unparsable content is an
            // error, not a cue to create a new player.
            temp.File("current-profile", "not an id");
            Assert.Throws<ProfileStoreException>(() => store.LoadCurrent());

            // A valid ID whose profile.json doesn't exist must also fail.
            temp.File("current-profile", "77");
            Assert.Contains("missing", Assert.Throws<ProfileStoreException>(() => store.LoadCurrent()).Message);

            // The playerId inside profile.json must match the folder's ID.
            temp.File("profiles/77/profile.json", "{\"schemaVersion\":1,\"playerId\":78}");
            Assert.Contains("instead of 77", Assert.Throws<ProfileStoreException>(() => store.Load(77)).Message);
            temp.File("profiles/77/profile.json", "{\"schemaVersion\":2,\"playerId\":77}");
            Assert.Contains("newer", Assert.Throws<ProfileStoreException>(() => store.Load(77)).Message);
            temp.File("profiles/77/profile.json", "{\"schemaVersion\":");
            Assert.Throws<ProfileStoreException>(() => store.Load(77));
        }

        [Fact]
        public void SwitchToReusesAKnownProfileAndCreatesAnUnknownOne()
        {
            using var temp = new TempFolder();
            var store = new ProfileStore(temp.Path);
            store.Save(ProfileStore.NewProfile(42, "Known", "manual"));

            // Switching to a known ID keeps its saved nickname and ignores the one passed, while
            // an unknown ID gets a new profile with the given nickname and becomes current.
            Assert.Equal("Known", store.SwitchTo(42, "Other").Nickname);
            Assert.Equal("Fresh", store.SwitchTo(43, "Fresh").Nickname);
            Assert.Equal(43, store.LoadCurrent().PlayerId);
            // ListProfileIds returns the IDs in ascending order.
            Assert.Equal(new[] { 42, 43 }, store.ListProfileIds().ToArray());
        }

        [Fact]
        public void NicknameAndPlayerIdRules()
        {
            // Three characters is too short and seventeen too long; a letter outside the allowed
            // set and leading or trailing spaces are also rejected.
            Assert.Null(Nickname.Validate("Alpha Dog"));
            Assert.Contains("at least", Nickname.Validate("ab"));
            Assert.Contains("at most", Nickname.Validate(new string('a', 17)));
            Assert.Contains("special", Nickname.Validate("Jörg"));
            Assert.Contains("start or end", Nickname.Validate(" abc"));

            // Surrounding spaces and leading zeros still parse, but zero, negatives and values
            // past int.MaxValue don't.
            Assert.True(PlayerId.TryParse(" 007 ", out int id) && id == 7);
            Assert.False(PlayerId.TryParse("0", out _));
            Assert.False(PlayerId.TryParse("-5", out _));
            Assert.False(PlayerId.TryParse("2147483648", out _));
        }
    }
}
