using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace cyteRa.Core
{
    /// <summary>
    /// The server dvars for a DedicatedServerSettings: handed to the game's server at its start,
    /// or written out as a server.cfg.
    /// </summary>
    public static class DedicatedServerConfig
    {
        /// <summary>With no map chosen, every installed map goes into the rotation.</summary>
        public static IEnumerable<KeyValuePair<string, string>> Build(DedicatedServerSettings settings,
                                                                     IEnumerable<string> installedMapCodes)
        {
            List<string> maps = (settings.Maps.Count > 0 ? settings.Maps : installedMapCodes).ToList();
            if (settings.Shuffle)
            {
                var random = new Random();
                maps = maps.OrderBy(_ => random.Next()).ToList();
            }

            string bots = settings.BotsPerTeam.ToString(CultureInfo.InvariantCulture);
            // Values go out in double quotes, which the game can't escape, so a typed quote is left out.
            return new Dictionary<string, string>
            {
                ["sv_hostname"] = (settings.Hostname ?? "").Replace("\"", ""),
                ["g_gametype"] = settings.Mode,
                ["scr_hardcore"] = settings.Hardcore ? "1" : "0",
                ["sv_maxclients"] = settings.MaxPlayers.ToString(CultureInfo.InvariantCulture),
                ["bot_friends"] = bots,
                ["bot_enemies"] = bots,
                ["bot_difficulty"] = settings.BotDifficulty,
                ["g_password"] = (settings.Password ?? "").Replace("\"", ""),
                ["sv_maprotation"] = "gametype " + settings.Mode + string.Concat(maps.Select(m => " map " + m)),
            };
        }

        public static string ToConfigFile(IEnumerable<KeyValuePair<string, string>> lines)
        {
            return string.Concat(lines.Select(line => "set " + line.Key + " \"" + line.Value + "\"\r\n"));
        }
    }
}
