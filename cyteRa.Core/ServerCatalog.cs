/*
 * Holds fixed tables of game modes and multiplayer maps, with each map tagged by the pack it
 * belongs to. IsDlc treats any pack other than BasePack as downloadable content. Mode looks a code
 * up and falls back to the first table entry. InstalledMaps filters the map table by which fast
 * files exist in the game folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace cyteRa.Core
{
    public sealed class GameModeInfo
    {
        public GameModeInfo(string code, string name, bool teams) { Code = code; Name = name; Teams = teams; }
        public string Code { get; private set; }
        public string Name { get; private set; }
        /// <summary>
        /// Teams is true for team-based modes and false for free-for-all style modes.
        /// </summary>
        public bool Teams { get; private set; }
    }

    public sealed class MapInfo
    {
        public MapInfo(string code, string name, string pack) { Code = code; Name = name; Pack = pack; }
        public string Code { get; private set; }
        public string Name { get; private set; }
        public string Pack { get; private set; }
        /// <summary>
        /// The comparison is exact and case-sensitive string equality, so any pack name other than
        /// "Black Ops" counts as DLC.
        /// </summary>
        public bool IsDlc { get { return Pack != ServerCatalog.BasePack; } }
    }

    public static class ServerCatalog
    {
        public const string BasePack = "Black Ops";

        /// <summary>
        /// Matching is case-sensitive, and an unknown or null code falls back to the first entry,
        /// so Mode("xyz") returns Team Deathmatch.
        /// </summary>
        public static GameModeInfo Mode(string code)
            { return Modes.FirstOrDefault(m => m.Code == code) ?? Modes[0]; }

        /// <summary>Maps actually present in the game's zone folder. A client may not own every pack. Without a zone folder only the base maps are listed.</summary>
        public static List<MapInfo> InstalledMaps(string gameDirectory)
        {
            // A map counts as installed when zone\Common\<code>.ff exists, for example
            // mp_nuked.ff. Once the folder exists, only the file check decides, so even a base map
            // without its file is left out. The table's order is preserved.
            string zone = string.IsNullOrEmpty(gameDirectory) ? null : Path.Combine(gameDirectory, "zone", "Common");
            if (zone == null || !Directory.Exists(zone)) return Maps.Where(m => !m.IsDlc).ToList();
            return Maps.Where(m => File.Exists(Path.Combine(zone, m.Code + ".ff"))).ToList();
        }

        /// <summary>Exact upstream game-mode codes.</summary>
        public static readonly IReadOnlyList<GameModeInfo> Modes = new[]
        {
            new GameModeInfo("tdm", "Team Deathmatch", true),
            new GameModeInfo("dm", "Free-for-All", false),
            new GameModeInfo("dom", "Domination", true),
            new GameModeInfo("sd", "Search & Destroy", true),
            new GameModeInfo("koth", "Headquarters", true),
            new GameModeInfo("ctf", "Capture the Flag", true),
            new GameModeInfo("dem", "Demolition", true),
            new GameModeInfo("sab", "Sabotage", true),
            new GameModeInfo("gun", "Gun Game", false),
            new GameModeInfo("oic", "One in the Chamber", false),
            new GameModeInfo("shrp", "Sharpshooter", false),
            new GameModeInfo("hlnd", "Sticks and Stones", false),
        };

        /// <summary>
        /// Base-pack maps come first, followed by each DLC pack's maps; InstalledMaps returns them
        /// in this order.
        /// </summary>
        public static readonly IReadOnlyList<MapInfo> Maps = new[]
        {
            new MapInfo("mp_array", "Array", BasePack), new MapInfo("mp_cracked", "Cracked", BasePack),
            new MapInfo("mp_crisis", "Crisis", BasePack), new MapInfo("mp_firingrange", "Firing Range", BasePack),
            new MapInfo("mp_duga", "Grid", BasePack), new MapInfo("mp_hanoi", "Hanoi", BasePack),
            new MapInfo("mp_cairo", "Havana", BasePack), new MapInfo("mp_havoc", "Jungle", BasePack),
            new MapInfo("mp_cosmodrome", "Launch", BasePack), new MapInfo("mp_nuked", "Nuketown", BasePack),
            new MapInfo("mp_radiation", "Radiation", BasePack), new MapInfo("mp_mountain", "Summit", BasePack),
            new MapInfo("mp_villa", "Villa", BasePack), new MapInfo("mp_russianbase", "WMD", BasePack),
            new MapInfo("mp_berlinwall2", "Berlin Wall", "First Strike"), new MapInfo("mp_discovery", "Discovery", "First Strike"),
            new MapInfo("mp_kowloon", "Kowloon", "First Strike"), new MapInfo("mp_stadium", "Stadium", "First Strike"),
            new MapInfo("mp_gridlock", "Convoy", "Escalation"), new MapInfo("mp_hotel", "Hotel", "Escalation"),
            new MapInfo("mp_outskirts", "Stockpile", "Escalation"), new MapInfo("mp_zoo", "Zoo", "Escalation"),
            new MapInfo("mp_drivein", "Drive-In", "Annihilation"), new MapInfo("mp_area51", "Hangar 18", "Annihilation"),
            new MapInfo("mp_golfcourse", "Hazard", "Annihilation"), new MapInfo("mp_silo", "Silo", "Annihilation"),
        };
    }
}
