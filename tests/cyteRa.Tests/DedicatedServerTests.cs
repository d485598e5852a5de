/*
 * Checks the dedicated-server parts of cyteRa.Core and Program through their results. These are
 * the server.cfg text built from the settings, the map rotation, the check of an own
 * main\server.cfg, the JSON round trip and defaults of the server settings, and the final command
 * line. Files are written into a TempFolder, so each test works on its own game folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using cyteRa.Core;
using Xunit;

namespace cyteRa.Tests
{
    public class DedicatedServerTests
    {
        /// <summary>
        /// Installed is kept in alphabetical order so it can be compared with the sorted maps of a
        /// shuffled rotation.
        /// </summary>
        static readonly string[] Installed = { "mp_array", "mp_nuked", "mp_villa" };

        /// <summary>
        /// Single fails the test if Build gives no sv_maprotation pair or more than one.
        /// </summary>
        static string Rotation(DedicatedServerSettings settings)
            => DedicatedServerConfig.Build(settings, Installed).Single(p => p.Key == "sv_maprotation").Value;

        [Fact]
        public void BuildGivesTheServerCfgOfTheSettings()
        {
            var settings = new DedicatedServerSettings
            {
                Hostname = "LAN \"Party\"", Mode = "dom", Hardcore = true, Maps = new List<string> { "mp_villa", "mp_array" },
                MaxPlayers = 16, BotsPerTeam = 3, BotDifficulty = "hard", Password = "p\"w",
            };

            string config = DedicatedServerConfig.ToConfigFile(DedicatedServerConfig.Build(settings, Installed));

            // Quotes are stripped from the hostname and the password, so LAN "Party" becomes LAN
            // Party. The bot count goes to both bot_friends and bot_enemies, and the rotation
            // keeps the chosen map order, villa before array, rather than the installed order.
            Assert.Equal("set sv_hostname \"LAN Party\"\r\nset g_gametype \"dom\"\r\nset scr_hardcore \"1\"\r\nset sv_maxclients \"16\"\r\n"
                + "set bot_friends \"3\"\r\nset bot_enemies \"3\"\r\nset bot_difficulty \"hard\"\r\nset g_password \"pw\"\r\n"
                + "set sv_maprotation \"gametype dom map mp_villa map mp_array\"\r\n", config);
        }

        [Fact]
        public void RotationTakesEveryInstalledMapWhenNoneIsChosenAndShuffleKeepsTheMaps()
        {
            var settings = new DedicatedServerSettings();
            // Default settings give tdm and, with no maps chosen, every installed map in
            // Installed's order.
            Assert.Equal("gametype tdm map mp_array map mp_nuked map mp_villa", Rotation(settings));

            settings.Shuffle = true;
            string[] shuffled = Rotation(settings).Split(' ');
            // The rotation tokens are 'gametype', the mode, then pairs of 'map' and a name, so the
            // odd indexes from 3 on are the map names; sorted, they must give back Installed.
            Assert.Equal(Installed, shuffled.Where((_, i) => i > 1 && i % 2 == 1).OrderBy(m => m));
        }

        [Fact]
        public void OwnConfigCheckFindsAMissingFileAMapStartAndNoSettings()
        {
            using var temp = new TempFolder();
            OwnConfigCheck missing = OwnConfigCheck.Run(temp.Path);
            Assert.False(missing.Exists);
            Assert.Contains("no main\\server.cfg", Assert.Single(missing.Problems));

            // The map on the second line is commented out, so the only map start to find is the
            // map_rotate after ';' on the third line; the next case, without that line, reads
            // false.
            temp.File("main/server.cfg", "set sv_hostname \"x\"\r\n// map mp_nuked\r\nset g_gametype dm; map_rotate // go\r\n");
            OwnConfigCheck starts = OwnConfigCheck.Run(temp.Path);
            Assert.True(starts.Exists && starts.StartsMap);
            Assert.Empty(starts.Problems);

            temp.File("main/server.cfg", "set sv_hostname \"x\"\r\n// map mp_nuked\r\n");
            Assert.False(OwnConfigCheck.Run(temp.Path).StartsMap);

            // A file of only comments and blank lines exists, but it is reported as holding no
            // settings.
            temp.File("main/server.cfg", "// nothing but comments\r\n\r\n");
            Assert.Contains("holds no settings", Assert.Single(OwnConfigCheck.Run(temp.Path).Problems));
        }

        [Fact]
        public void SettingsJsonKeepsTheServerSettingsAndFillsInMissingOnes()
        {
            using var temp = new TempFolder();
            var ini = new BgSetIni(Path.Combine(temp.Path, "bgset.ini"));
            var store = new LauncherSettingsStore(temp.Path);
            LauncherSettings settings = store.Load(ini);
            settings.DedicatedServer.Mode = "sd";
            settings.DedicatedServer.Maps.Add("mp_nuked");
            settings.DedicatedServer.Port = 28000;
            store.Save(settings);

            DedicatedServerSettings loaded = store.Load(ini).DedicatedServer;
            // Fields that were not changed keep their defaults, such as MaxPlayers 12.
            Assert.Equal(("sd", "mp_nuked", 28000, 12), (loaded.Mode, loaded.Maps.Single(), loaded.Port, loaded.MaxPlayers));

            // A file with only a server port fills the missing fields with defaults (tdm, no maps,
            // normal), and a file without dedicatedServer gets the default port 27960.
            File.WriteAllText(store.Path, "{\"schemaVersion\":1,\"dedicatedServer\":{\"port\":28001}}");
            loaded = store.Load(ini).DedicatedServer;
            Assert.Equal(("tdm", 0, 28001, "normal"), (loaded.Mode, loaded.Maps.Count, loaded.Port, loaded.BotDifficulty));
            File.WriteAllText(store.Path, "{\"schemaVersion\":1}");
            Assert.Equal(27960, store.Load(ini).DedicatedServer.Port);
        }

        [Fact]
        public void ServerCommandLineForGeneratedAndOwnSettings()
        {
            using var temp = new TempFolder();
            // Only mp_nuked is installed, so the generated rotation holds only that map.
            temp.File("zone/Common/mp_nuked.ff", "");
            var settings = new DedicatedServerSettings { Hostname = "LAN Party", Port = 28000 };

            string generated = Program.ServerArguments(settings, "192.168.1.20", temp.Path);
            Assert.StartsWith("+set dedicated 1 +set net_ip 192.168.1.20 +set net_port 28000 +set sv_hostname \"LAN Party\" +set g_gametype \"tdm\"", generated);
            Assert.EndsWith("+set sv_maprotation \"gametype tdm map mp_nuked\" +map_rotate", generated);

            settings.OwnConfig = true;
            // Without an address there is no net_ip. With an own config and no server.cfg,
            // map_rotate is still added, and once server.cfg starts a map it is dropped.
            Assert.Equal("+set dedicated 1 +set net_port 28000 +exec server.cfg +map_rotate", Program.ServerArguments(settings, null, temp.Path));
            temp.File("main/server.cfg", "map mp_nuked\r\n");
            Assert.Equal("+set dedicated 1 +set net_port 28000 +exec server.cfg", Program.ServerArguments(settings, null, temp.Path));
        }
    }
}
