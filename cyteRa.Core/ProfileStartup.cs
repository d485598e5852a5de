namespace cyteRa.Core
{
    /// <summary>
    /// Where the launcher gets its identity from at startup: an existing profile wins,
    /// bgset.ini is taken over exactly once, and otherwise a new profile is generated.
    /// </summary>
    public static class ProfileStartup
    {
        /// <summary>
        /// If the GameID from bgset.ini already has a stored profile, that profile is reused
        /// instead of overwritten, but the origin is still reported as MigratedFromBgSetIni.
        /// </summary>
        public static PlayerProfile LoadOrCreate(ProfileStore store, BgSetIni legacy, out ProfileOrigin origin)
        {
            PlayerProfile current = store.LoadCurrent();
            if (current != null)
            {
                origin = ProfileOrigin.Existing;
                return current;
            }

            string legacyGameId = legacy.GameId;
            string legacyNickname = legacy.Nickname;
            PlayerProfile profile;

            // Any positive GameID is taken as is, even outside the range Generate uses.
            if (PlayerId.TryParse(legacyGameId, out int legacyId))
            {
                profile = store.Load(legacyId);
                if (profile == null)
                {
                    profile = ProfileStore.NewProfile(legacyId, legacyNickname, PlayerProfile.SourceBgSetIni);
                    // The raw text is kept, because TryParse trims whitespace before parsing.
                    profile.LegacyGameId = legacyGameId;
                    store.Save(profile);
                }
                origin = ProfileOrigin.MigratedFromBgSetIni;
            }
            else
            {
                profile = store.CreateGenerated(legacyNickname, legacyGameId, null);
                origin = ProfileOrigin.Generated;
            }

            // Reached on both the migration and the generation paths, so each one leaves a current
            // profile set.
            store.SetCurrent(profile.PlayerId);
            return profile;
        }
    }
}
