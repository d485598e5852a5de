using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace cyteRa.Core
{
    /// <summary>
    /// What the launcher can tell about the player's own main\server.cfg before starting a server
    /// with it.
    /// </summary>
    public sealed class OwnConfigCheck
    {
        public bool Exists { get; private set; }

        /// <summary>True when a command outside // comments is map or map_rotate.</summary>
        public bool StartsMap { get; private set; }

        /// <summary>English sentences; empty when nothing is wrong.</summary>
        public List<string> Problems { get; } = new List<string>();

        public static OwnConfigCheck Run(string gameDirectory)
        {
            var check = new OwnConfigCheck();
            string path = Path.Combine(gameDirectory, "main", "server.cfg");
            check.Exists = File.Exists(path);
            if (!check.Exists)
            {
                check.Problems.Add("There is no main\\server.cfg in the game folder.");
                return check;
            }

            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                check.Problems.Add("main\\server.cfg can't be read: " + e.Message);
                return check;
            }

            // Several commands may share a line, separated by semicolons.
            List<string> commands = lines
                .Select(line => line.IndexOf("//", StringComparison.Ordinal) is int comment && comment >= 0 ? line.Substring(0, comment) : line)
                .SelectMany(line => line.Split(';'))
                .Select(command => command.Trim())
                .Where(command => command.Length > 0)
                .ToList();
            if (commands.Count == 0)
            {
                check.Problems.Add("main\\server.cfg holds no settings.");
            }
            check.StartsMap = commands.Any(command =>
                command.Split(' ', '\t')[0].ToLowerInvariant() is "map" or "map_rotate");
            return check;
        }
    }
}
