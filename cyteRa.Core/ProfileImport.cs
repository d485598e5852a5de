using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.Serialization;

namespace cyteRa.Core
{
    /// <summary>
    /// An import could not be completed. The message is English and ready to be
    /// shown to the user as it is.
    /// </summary>
    public sealed class ProfileImportException : Exception
    {
        public ProfileImportException(string message, Exception inner = null)
            : base(message, inner)
        {
        }
    }

    /// <summary>
    /// One PlayerID found in a backup, with the bgT5 files that belong to it.
    /// </summary>
    public sealed class ImportCandidate
    {
        public int PlayerId { get; set; }

        /// <summary>Files from Profiles\&lt;PlayerID&gt;.</summary>
        public List<string> PrivateFiles { get; } = new List<string>();

        /// <summary>Files from Public.</summary>
        public List<string> PublicFiles { get; } = new List<string>();
    }

    /// <summary>
    /// What was found in a backup folder, and whose profile it is.
    /// </summary>
    public sealed class ImportScan
    {
        /// <summary>The bgData folder actually read; the selected folder itself when it already is one.</summary>
        public string BgDataDirectory { get; set; }

        /// <summary>The machine's own PlayerID, from the bgset.ini next to bgData.</summary>
        public int? OwnerPlayerId { get; set; }

        /// <summary>The machine's own nickname, from the same file.</summary>
        public string OwnerNickname { get; set; }

        /// <summary>
        /// Ascending by PlayerID, with one entry per ID.
        /// </summary>
        public List<ImportCandidate> Candidates { get; } = new List<ImportCandidate>();
    }

    /// <summary>
    /// What was copied, kept next to the profile so that an import can be checked later.
    /// </summary>
    [DataContract]
    public sealed class ImportReport
    {
        [DataMember(Name = "source", Order = 1)]
        public string Source { get; set; }

        [DataMember(Name = "importedAtUtc", Order = 2)]
        public string ImportedAtUtc { get; set; }

        [DataMember(Name = "playerId", Order = 3)]
        public int PlayerId { get; set; }

        /// <summary>
        /// Private files come first, then public ones, each group in sorted order.
        /// </summary>
        [DataMember(Name = "files", Order = 4)]
        public List<ImportedFile> Files { get; set; } = new List<ImportedFile>();

        /// <summary>
        /// Set, and written out, only when an existing profile was moved aside.
        /// </summary>
        [DataMember(Name = "replacedProfileBackup", Order = 5, EmitDefaultValue = false)]
        public string ReplacedProfileBackup { get; set; }
    }

    [DataContract]
    public sealed class ImportedFile
    {
        [DataMember(Name = "path", Order = 1)]
        public string Path { get; set; }

        [DataMember(Name = "size", Order = 2)]
        public long Size { get; set; }

        [DataMember(Name = "sha256", Order = 3)]
        public string Sha256 { get; set; }
    }

    /// <summary>
    /// Imports a bgT5 backup as an ordinary local profile.
    ///
    /// A backup is a folder laid out like bgData: Profiles\&lt;PlayerID&gt; holds the
    /// player's files, each named &lt;name&gt;_&lt;PlayerID&gt;; Public holds files named
    /// &lt;PlayerID&gt;_&lt;number&gt;. The bgset.ini next to bgData identifies the owner
    /// but is not copied. Links are neither followed nor copied.
    /// </summary>
    public static class ProfileImport
    {
        /// <summary>Largest file accepted; bgT5's own files are a few KB at most.</summary>
        public const long MaxFileSize = 1024 * 1024;

        /// <summary>Largest profile accepted in total; guards against picking the wrong folder.</summary>
        public const long MaxTotalSize = 16 * 1024 * 1024;

        /// <summary>
        /// These are the subfolders of an imported profile. Files from Profiles\&lt;PlayerID&gt; go
        /// to data and files from Public go to public. ImportedFile.Path starts with one of these
        /// names.
        /// </summary>
        public const string DataFolder = "data";
        public const string PublicFolder = "public";
        public const string ReportFileName = "import-report.json";

        /// <summary>
        /// Only reads; nothing is copied. Throws ProfileImportException when the folder or its
        /// bgData is missing or can't be read. The owner stays null when bgset.ini is absent or its
        /// GameID doesn't parse.
        /// </summary>
        public static ImportScan Scan(string sourceDirectory)
        {
            string bgData = FindBgData(sourceDirectory);
            var scan = new ImportScan { BgDataDirectory = bgData };

            // TrimEnd lets a path ending in a separator still reach the parent: for Backup\bgData\
            // GetDirectoryName would otherwise return Backup\bgData itself.
            string owner = Path.Combine(
                Path.GetDirectoryName(bgData.TrimEnd('\\', '/')) ?? "", "bgset.ini");
            if (File.Exists(owner))
            {
                var ini = new BgSetIni(owner);
                if (PlayerId.TryParse(ini.GameId, out int ownerId))
                {
                    scan.OwnerPlayerId = ownerId;
                    scan.OwnerNickname = ini.Nickname;
                }
            }

            // Keyed by ID, so an ID with files in both Profiles and Public becomes one candidate,
            // and candidates come out in ascending order.
            var candidates = new SortedDictionary<int, ImportCandidate>();

            try
            {
                string profiles = Path.Combine(bgData, "Profiles");
                if (Directory.Exists(profiles))
                {
                    foreach (string directory in Directory.GetDirectories(profiles))
                    {
                        // PlayerId.TryParse accepts leading zeros, so a folder named 007 is read
                        // as ID 7, and only files ending in _7 are taken from it.
                        if (!PlayerId.TryParse(Path.GetFileName(directory), out int playerId))
                        {
                            continue;
                        }

                        // A link pointing somewhere else must not be followed, and its
                        // contents must not be copied either.
                        if (IsReparsePoint(directory))
                        {
                            continue;
                        }

                        // Only files directly in the folder are taken; subfolders are not
                        // searched.
                        foreach (string file in Directory.GetFiles(directory))
                        {
                            if (IsPrivateFileName(Path.GetFileName(file), playerId))
                            {
                                Candidate(candidates, playerId).PrivateFiles.Add(file);
                            }
                        }
                    }
                }

                string publicFolder = Path.Combine(bgData, "Public");
                if (Directory.Exists(publicFolder))
                {
                    // Example: 2000000123_5 belongs to ID 2000000123.
                    foreach (string file in Directory.GetFiles(publicFolder))
                    {
                        if (TryParsePublicFileName(Path.GetFileName(file), out int playerId))
                        {
                            Candidate(candidates, playerId).PublicFiles.Add(file);
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new ProfileImportException($"Can't read {bgData}: {e.Message}", e);
            }

            foreach (ImportCandidate candidate in candidates.Values)
            {
                // Sorting gives a copy and report order that doesn't depend on the file system's
                // enumeration order.
                candidate.PrivateFiles.Sort(StringComparer.OrdinalIgnoreCase);
                candidate.PublicFiles.Sort(StringComparer.OrdinalIgnoreCase);
                scan.Candidates.Add(candidate);
            }

            return scan;
        }

        /// <summary>
        /// Copies the candidate's files into a new profile folder and checks every one
        /// of them by its hash. The new profile is prepared next to its final place and
        /// only moved there once everything is intact; replacing an existing one is
        /// likewise done by moving the old folder aside and moving the finished new one
        /// into place.
        /// </summary>
        public static ImportReport Import(ProfileStore store, ImportCandidate candidate,
                                          string nickname, string sourceDescription,
                                          bool replaceExisting)
        {
            int playerId = candidate.PlayerId;
            string destination = store.GetProfileDirectory(playerId);
            // This is decided once here, and it determines whether the old folder is moved aside
            // later.
            bool exists = Directory.Exists(destination);

            if (exists && !replaceExisting)
            {
                throw new ProfileImportException(
                    $"PlayerID {playerId} already has a profile in {destination}.");
            }

            // Runs before the staging folder is created, so a rejected backup leaves nothing
            // behind. The files are read again during the copy and can still change in between.
            CheckFiles(candidate);

            // Staging sits under ProfilesDirectory because Directory.Move can't cross volumes. The
            // GUID keeps it from colliding with a folder left over from an earlier failed attempt.
            string staging = Path.Combine(store.ProfilesDirectory,
                playerId.ToString(CultureInfo.InvariantCulture) + ".import-" + Guid.NewGuid().ToString("N"));

            var report = new ImportReport
            {
                Source = sourceDescription,
                ImportedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                PlayerId = playerId
            };

            try
            {
                // Both folders exist even when the candidate has no files of that kind.
                Directory.CreateDirectory(Path.Combine(staging, DataFolder));
                Directory.CreateDirectory(Path.Combine(staging, PublicFolder));

                foreach (string file in candidate.PrivateFiles)
                {
                    report.Files.Add(CopyVerified(file, staging, DataFolder));
                }
                foreach (string file in candidate.PublicFiles)
                {
                    report.Files.Add(CopyVerified(file, staging, PublicFolder));
                }

                PlayerProfile profile = ProfileStore.NewProfile(playerId, nickname, PlayerProfile.SourceImport);
                JsonFile.Write(Path.Combine(staging, "profile.json"), profile);

                // The old profile is touched only after every file has been copied and verified,
                // so a failed copy leaves it in place.
                if (exists)
                {
                    string backups = Path.Combine(store.Root, "backups");
                    Directory.CreateDirectory(backups);
                    // Named <PlayerID>-yyyyMMdd-HHmmss in UTC under Root\backups. It is set before
                    // the move so the catch blocks can restore it.
                    report.ReplacedProfileBackup = Path.Combine(backups, playerId + "-"
                        + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
                    Directory.Move(destination, report.ReplacedProfileBackup);
                }

                // Written last so that it records where the replaced profile went.
                JsonFile.Write(Path.Combine(staging, ReportFileName), report);
                // Between the move aside and this move, no profile exists at destination. If this
                // move fails, the catch puts the old one back.
                Directory.Move(staging, destination);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // Staging is removed first, then the old profile is moved back.
                TryDelete(staging);
                RestoreReplacedProfile(report.ReplacedProfileBackup, destination);
                throw new ProfileImportException($"The import failed: {e.Message}", e);
            }
            catch
            {
                // Any other exception, such as a hash mismatch from CopyVerified, gets the same
                // cleanup and is rethrown unchanged.
                TryDelete(staging);
                RestoreReplacedProfile(report.ReplacedProfileBackup, destination);
                throw;
            }

            // Reached only after the new profile is in place.
            store.SetCurrent(playerId);
            return report;
        }

        internal static bool IsPrivateFileName(string fileName, int playerId)
        {
            // Example: for 2000000123 the suffix is _2000000123. stats_2000000123 matches, but
            // _2000000123 alone doesn't, since some name must come before it.
            string suffix = "_" + playerId.ToString(CultureInfo.InvariantCulture);
            return fileName.Length > suffix.Length && fileName.EndsWith(suffix, StringComparison.Ordinal);
        }

        internal static bool TryParsePublicFileName(string fileName, out int playerId)
        {
            playerId = 0;
            string[] parts = fileName.Split('_');
            // Requires exactly one underscore and digits only on both sides. The last test rejects
            // ID text that TryParse would normalize, such as 0123_1 or a space-padded ID.
            return parts.Length == 2
                   && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out _)
                   && PlayerId.TryParse(parts[0], out playerId)
                   && parts[0] == playerId.ToString(CultureInfo.InvariantCulture);
        }

        private static string FindBgData(string sourceDirectory)
        {
            // A blank path and a missing folder get the same message.
            if (string.IsNullOrWhiteSpace(sourceDirectory) || !Directory.Exists(sourceDirectory))
            {
                throw new ProfileImportException($"The folder {sourceDirectory} doesn't exist.");
            }

            // A bgData subfolder takes precedence over treating the selected folder itself as
            // bgData.
            string bgData = Path.Combine(sourceDirectory, "bgData");
            if (Directory.Exists(bgData))
            {
                return bgData;
            }

            // Some people back up just the bgData folder itself.
            if (Directory.Exists(Path.Combine(sourceDirectory, "Profiles"))
                || Directory.Exists(Path.Combine(sourceDirectory, "Public")))
            {
                return sourceDirectory;
            }

            throw new ProfileImportException(
                $"No bgT5 player data (bgData) found in {sourceDirectory}.");
        }

        private static ImportCandidate Candidate(SortedDictionary<int, ImportCandidate> candidates, int playerId)
        {
            if (!candidates.TryGetValue(playerId, out ImportCandidate candidate))
            {
                candidate = new ImportCandidate { PlayerId = playerId };
                candidates.Add(playerId, candidate);
            }
            return candidate;
        }

        private static void CheckFiles(ImportCandidate candidate)
        {
            // Scan never yields such an ID; this covers candidates built some other way.
            if (candidate.PlayerId <= 0)
            {
                throw new ProfileImportException($"Invalid PlayerID {candidate.PlayerId}.");
            }

            long total = 0;
            foreach (string file in candidate.PrivateFiles.Concat(candidate.PublicFiles))
            {
                // Checked again at import time, because files may have changed or vanished since
                // Scan.
                var info = new FileInfo(file);
                if (!info.Exists)
                {
                    throw new ProfileImportException($"{file} no longer exists.");
                }
                // A linked file is an error here, while Scan only skipped linked Profiles folders.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new ProfileImportException($"{file} is a link, not a regular file.");
                }
                // A file of exactly MaxFileSize is allowed, and likewise a total of exactly
                // MaxTotalSize below.
                if (info.Length > MaxFileSize)
                {
                    throw new ProfileImportException(
                        $"{file} is larger than {MaxFileSize / 1024} KB; that isn't a bgT5 player file.");
                }
                total += info.Length;
            }

            if (total > MaxTotalSize)
            {
                throw new ProfileImportException(
                    $"The player files are larger than {MaxTotalSize / (1024 * 1024)} MB in total.");
            }
        }

        private static ImportedFile CopyVerified(string source, string staging, string folder)
        {
            string name = Path.GetFileName(source);
            string target = Path.Combine(staging, folder, name);

            // Reading the file once and hashing the bytes that were read keeps the hash
            // and the copy in agreement, even if the file changes in between.
            byte[] content = File.ReadAllBytes(source);
            File.WriteAllBytes(target, content);

            string hash = Sha256(content);
            // Re-reading the target checks what actually reached the disk, not the buffer.
            if (Sha256(File.ReadAllBytes(target)) != hash)
            {
                throw new ProfileImportException($"The copy of {source} doesn't match the original.");
            }

            // The path is relative to the profile folder and uses a backslash, e.g.
            // data\stats_2000000123.
            return new ImportedFile { Path = folder + "\\" + name, Size = content.Length, Sha256 = hash };
        }

        private static string Sha256(byte[] content)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // 64 lowercase hex characters.
                return BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "").ToLowerInvariant();
            }
        }

        private static bool IsReparsePoint(string path)
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }

        /// <summary>
        /// Called while an exception is already in flight. Its own failures are swallowed so that
        /// exception is the one that surfaces.
        /// </summary>
        private static void RestoreReplacedProfile(string backup, string destination)
        {
            try
            {
                // backup is null when nothing was replaced. If the move aside itself failed,
                // backup is set but doesn't exist, so nothing is moved. An occupied destination is
                // left alone.
                if (backup != null && Directory.Exists(backup) && !Directory.Exists(destination))
                {
                    Directory.Move(backup, destination);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // The backups folder still holds the old profile.
            }
        }

        /// <summary>
        /// Failures are swallowed so the original exception is the one that surfaces.
        /// </summary>
        private static void TryDelete(string directory)
        {
            try
            {
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, true);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // A leftover staging folder is harmless.
            }
        }
    }
}
