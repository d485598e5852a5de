/*
 * Tests ProfileImport against a made-up old install. Scan must find the owner named in bgset.ini
 * and each player's files under bgData. Import must copy one candidate's files into a ProfileStore
 * and refuse to replace an existing profile unless asked to. When it does replace one, it must
 * back that profile up first. When a file is too large or gone, Import must write nothing.
 * MakeBackup builds the shared layout, so the scan tests all start from the same folders.
 */
using System.IO;
using System.Linq;
using cyteRa.Core;
using Xunit;

namespace cyteRa.Tests
{
    public class ImportTests
    {
        /// <summary>An old install: bgset.ini beside bgData with two players' files and some that aren't any player's.</summary>
        internal static string MakeBackup(TempFolder temp)
        {
            temp.File("old/bgset.ini", "GameID=2011111111\r\nNickname=OldTimer\r\n");
            temp.File("old/bgData/Profiles/2011111111/stats_2011111111", "stats");
            temp.File("old/bgData/Profiles/2011111111/classes_2011111111", "classes");
            // The name carries the second player's ID, so it must not show up in the owner's
            // PrivateFiles even though it sits in the owner's folder.
            temp.File("old/bgData/Profiles/2011111111/stats_2022222222", "misplaced");
            temp.File("old/bgData/Profiles/2022222222/stats_2022222222", "other");
            // This folder name isn't a player ID, so the scan must skip it, which is why only two
            // candidates come back.
            temp.File("old/bgData/Profiles/notanid/stats_1", "skipped");
            temp.File("old/bgData/Public/2011111111_1", "card");
            // A leading zero sits in front of the owner's ID here, and the owner's PublicFiles
            // hold only the unpadded card, so this name doesn't count as the owner's.
            temp.File("old/bgData/Public/02011111111_2", "padded");
            return Path.Combine(temp.Path, "old");
        }

        [Fact]
        public void ScanFindsThePlayersAndTheOwnerAndImportReplacesWithABackup()
        {
            using var temp = new TempFolder();
            string old = MakeBackup(temp);
            var store = new ProfileStore(Path.Combine(temp.Path, "bgT5"));

            ImportScan scan = ProfileImport.Scan(old);
            Assert.Equal((2011111111, "OldTimer"), (scan.OwnerPlayerId, scan.OwnerNickname));
            // Candidates come back in ascending player ID order, so index 0 is the owner.
            Assert.Equal(new[] { 2011111111, 2022222222 }, scan.Candidates.Select(c => c.PlayerId));
            ImportCandidate owner = scan.Candidates[0];
            // Private files come back sorted by name, classes before stats, without the misplaced
            // file.
            Assert.Equal(new[] { "classes_2011111111", "stats_2011111111" }, owner.PrivateFiles.Select(Path.GetFileName));
            Assert.Equal(new[] { "2011111111_1" }, owner.PublicFiles.Select(Path.GetFileName));

            store.Save(ProfileStore.NewProfile(2011111111, "Before", "manual"));
            // A profile for this ID already exists, so importing with replace set to false must
            // throw rather than overwrite it.
            Assert.Throws<ProfileImportException>(() => ProfileImport.Import(store, owner, "OldTimer", old, false));

            ImportReport report = ProfileImport.Import(store, owner, "OldTimer", old, true);
            // Report paths are relative to the profile folder, with private files under data and
            // public ones under public, joined with backslashes.
            Assert.Equal(new[] { "data\\classes_2011111111", "data\\stats_2011111111", "public\\2011111111_1" }, report.Files.Select(f => f.Path));
            Assert.Equal("OldTimer", store.LoadCurrent().Nickname);
            Assert.Equal("card", File.ReadAllText(Path.Combine(store.GetProfileDirectory(2011111111), "public", "2011111111_1")));
            // The replaced profile's profile.json is kept under ReplacedProfileBackup and still
            // carries the earlier nickname.
            Assert.Contains("Before", File.ReadAllText(Path.Combine(report.ReplacedProfileBackup, "profile.json")));
            Assert.True(File.Exists(Path.Combine(store.GetProfileDirectory(2011111111), ProfileImport.ReportFileName)));
        }

        [Fact]
        public void ScanAcceptsABareBgDataFolderAndRejectsOtherFolders()
        {
            using var temp = new TempFolder();
            string old = MakeBackup(temp);

            ImportScan bare = ProfileImport.Scan(Path.Combine(old, "bgData"));
            Assert.Equal(2011111111, bare.OwnerPlayerId);
            Assert.Equal(2, bare.Candidates.Count);
            // A folder holding neither bgset.ini nor bgData player files is rejected;
            // GetDirectoryName of the created readme gives that empty folder.
            Assert.Contains("No bgT5 player data", Assert.Throws<ProfileImportException>(() => ProfileImport.Scan(Path.GetDirectoryName(temp.File("empty/readme.txt", "")))).Message);
            Assert.Contains("doesn't exist", Assert.Throws<ProfileImportException>(() => ProfileImport.Scan(Path.Combine(temp.Path, "nowhere"))).Message);
        }

        [Fact]
        public void ImportRefusesOversizedAndVanishedFilesAndLeavesNothingBehind()
        {
            using var temp = new TempFolder();
            var store = new ProfileStore(Path.Combine(temp.Path, "bgT5"));
            string big = temp.File("big_5", "");
            // One byte over MaxFileSize, the smallest size that must be refused.
            File.WriteAllBytes(big, new byte[ProfileImport.MaxFileSize + 1]);
            var candidate = new ImportCandidate { PlayerId = 5 };
            candidate.PrivateFiles.Add(big);
            Assert.Contains("larger than", Assert.Throws<ProfileImportException>(() => ProfileImport.Import(store, candidate, "Five", "test", false)).Message);

            // A path that was never created, standing for a file that disappears between scan and
            // import.
            candidate.PrivateFiles[0] = Path.Combine(temp.Path, "gone_5");
            Assert.Contains("no longer exists", Assert.Throws<ProfileImportException>(() => ProfileImport.Import(store, candidate, "Five", "test", false)).Message);
            // Neither failure may create the store's profiles folder.
            Assert.False(Directory.Exists(store.ProfilesDirectory));
        }
    }
}
