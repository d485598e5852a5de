/*
 * Keeps player profiles on disk under a root folder, with one subfolder per player ID holding a
 * profile.json, plus a current-profile file at the root that holds the selected ID as plain ASCII
 * digits. Load returns null only when a profile file is absent, and throws ProfileStoreException
 * for unreadable, wrong-schema or mismatched data, so a damaged store is never taken for an empty
 * one. LoadCurrent follows the pointer file into Load. Save and SetCurrent are the only writers.
 * CreateGenerated and SwitchTo combine ID choice, Save and, for SwitchTo, SetCurrent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace cyteRa.Core
{
    /// <summary>
    /// <c>%LOCALAPPDATA%\bgT5\profiles\{PlayerID}\profile.json</c> store.
    /// <c>current-profile</c> stores the selected ID.
    /// </summary>
    public sealed class ProfileStore
    {
        private const string ProfileFileName = "profile.json";
        private const string CurrentProfileFileName = "current-profile";

        /// <summary>
        /// The root is stored as given without checks, and every other path in the store is derived
        /// from it.
        /// </summary>
        public ProfileStore(string root)
        {
            Root = root;
        }

        /// <summary>bgT5 folder in <c>%LOCALAPPDATA%</c>.</summary>
        public static string DefaultRoot
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "bgT5"); }
        }

        public string Root { get; private set; }
        public string ProfilesDirectory { get { return Path.Combine(Root, "profiles"); } }
        string CurrentProfilePath { get { return Path.Combine(Root, CurrentProfileFileName); } }

        public string GetProfileDirectory(int playerId)
        {
            // Invariant formatting keeps the folder name as plain digits whatever the user's
            // locale, so player 1234 maps to profiles\1234.
            return Path.Combine(ProfilesDirectory, playerId.ToString(CultureInfo.InvariantCulture));
        }

        public string GetProfilePath(int playerId)
        {
            return Path.Combine(GetProfileDirectory(playerId), ProfileFileName);
        }

        /// <summary>Account whose ID is in <c>current-profile</c>. Corruption is not silently a new user.</summary>
        public PlayerProfile LoadCurrent()
        {
            // Only a missing pointer file yields null, meaning no profile has been chosen yet; an
            // unreadable or unparsable pointer throws instead.
            string raw;
            try
            {
                if (!File.Exists(CurrentProfilePath)) return null; // no profiles prior to migration/generation
                raw = File.ReadAllText(CurrentProfilePath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new ProfileStoreException("Can't read " + CurrentProfilePath + ": " + ex.Message, ex);
            }

            int playerId;
            if (!PlayerId.TryParse(raw, out playerId))
                throw new ProfileStoreException(CurrentProfilePath + " doesn't contain a valid PlayerID.", null);

            // A pointer naming an ID whose profile file is gone is an error rather than null, so
            // callers cannot mistake it for a first run and create a fresh user.
            var profile = Load(playerId);
            if (profile == null)
                throw new ProfileStoreException("The active profile " + playerId + " is missing: " + GetProfilePath(playerId), null);
            return profile;
        }

        /// <summary><c>null</c> when no profile exists. Invalid profiles return no data; corruption is not silently created as a new user.</summary>
        public PlayerProfile Load(int playerId)
        {
            string path = GetProfilePath(playerId);
            PlayerProfile profile;
            try
            {
                if (!File.Exists(path)) return null;
                profile = JsonFile.Read<PlayerProfile>(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                    || ex is System.Runtime.Serialization.SerializationException)
            {
                throw new ProfileStoreException("Can't read the profile " + path + ": " + ex.Message, ex);
            }

            // An older schema is rejected as invalid because no migration happens here, and a
            // newer one gets its own message so the user sees why it was refused.
            if (profile == null || profile.SchemaVersion < PlayerProfile.CurrentSchemaVersion)
                throw new ProfileStoreException("The profile " + path + " is invalid.", null);
            if (profile.SchemaVersion > PlayerProfile.CurrentSchemaVersion)
                throw new ProfileStoreException("The profile " + path + " was written by a newer bgT5 version.", null);
            // Guards against a profile.json copied into another ID's folder; the folder name, not
            // the file, decides which ID was asked for.
            if (profile.PlayerId != playerId)
                throw new ProfileStoreException("The profile " + path + " contains PlayerID " + profile.PlayerId + " instead of " + playerId + ".", null);

            return profile;
        }

        public void Save(PlayerProfile profile)
        {
            string path = GetProfilePath(profile.PlayerId);
            try
            {
                // The per-player folder must exist before the JSON write, because a profile for a
                // new ID has no folder yet.
                Directory.CreateDirectory(GetProfileDirectory(profile.PlayerId));
                JsonFile.Write(path, profile);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new ProfileStoreException("Can't save the profile " + path + ": " + ex.Message, ex);
            }
        }

        public void SetCurrent(int playerId)
        {
            try
            {
                Directory.CreateDirectory(Root);
                // The pointer holds only the ID's invariant digits, for example the bytes "42" for
                // player 42, which is the text LoadCurrent hands to PlayerId.TryParse.
                JsonFile.WriteAtomically(CurrentProfilePath, System.Text.Encoding.ASCII.GetBytes(playerId.ToString(CultureInfo.InvariantCulture)));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new ProfileStoreException("Can't save " + CurrentProfilePath + ": " + ex.Message, ex);
            }
        }

        /// <summary>All folders in the store whose name is a valid PlayerID.</summary>
        public List<int> ListProfileIds()
        {
            // A missing profiles folder gives an empty list. Subfolders whose names are not valid
            // PlayerIDs are skipped, and the order is whatever Directory.GetDirectories returns.
            var ids = new List<int>();
            try
            {
                if (Directory.Exists(ProfilesDirectory))
                    foreach (string directory in Directory.GetDirectories(ProfilesDirectory))
                    {
                        int id;
                        if (PlayerId.TryParse(Path.GetFileName(directory), out id)) ids.Add(id);
                    }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new ProfileStoreException("Can't list " + ProfilesDirectory + ": " + ex.Message, ex);
            }
            return ids;
        }

        /// <summary>Creates and saves a new, never-seen profile PlayerID.</summary>
        public PlayerProfile CreateGenerated(string nickname, string legacyGameId = null, System.Security.Cryptography.RandomNumberGenerator rng = null)
        {
            // IDs already on disk are collected first, and the loop draws again on any collision.
            // Only an RNG created here is disposed, so a caller's rng stays usable. The new
            // profile is saved but not made current; that needs SetCurrent.
            var taken = new HashSet<int>(ListProfileIds());
            int id;
            using (var ownedRng = rng == null ? System.Security.Cryptography.RandomNumberGenerator.Create() : null)
            {
                do { id = PlayerId.Generate(rng ?? ownedRng); } while (taken.Contains(id));
            }

            var profile = NewProfile(id, nickname, PlayerProfile.SourceGenerated);
            // An empty legacy ID is stored as null, so both "" and null mean none.
            profile.LegacyGameId = string.IsNullOrEmpty(legacyGameId) ? null : legacyGameId;
            Save(profile);
            return profile;
        }

        /// <summary>Manual account switch without deleting a local profile. An ID without a stored profile gets a new one with the given nickname.</summary>
        public PlayerProfile SwitchTo(int playerId, string nickname)
        {
            // An existing profile is returned unchanged and the nickname argument is ignored for
            // it. A corrupt profile makes Load throw, so it is never overwritten by a new one.
            var profile = Load(playerId);
            if (profile == null)
            {
                profile = NewProfile(playerId, nickname, PlayerProfile.SourceManual);
                Save(profile);
            }
            // The pointer is written only after any new profile is saved, so a failed Save leaves
            // current-profile untouched rather than pointing at a missing file.
            SetCurrent(playerId);
            return profile;
        }

        /// <summary>New in-memory profile, not saved.</summary>
        public static PlayerProfile NewProfile(int playerId, string nickname, string source)
        {
            // A null nickname becomes "", and the creation time is UTC to the second, as
            // year-month-day, a literal T, hour:minute:second, then Z.
            return new PlayerProfile
            {
                PlayerId = playerId,
                Nickname = nickname ?? "",
                CreatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                Source = source,
            };
        }
    }
}
