using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace cyteRa.Core
{
    /// <summary>
    /// The game's bgset.ini beside bgData: one <c>Key=Value</c> line per setting. Read values are
    /// null when the file or the key is missing.
    /// </summary>
    public sealed class BgSetIni
    {
        public BgSetIni(string path)
        {
            Path = path;
        }

        public string Path { get; }
        public string Host => Read("Host");
        public string Nickname => Read("Nickname");
        public string GameId => Read("GameID");

        /// <summary>Latin-1 maps each byte to one character, so lines in any ANSI code page come back unchanged.</summary>
        private static readonly Encoding EveryByte = Encoding.GetEncoding(28591);

        /// <summary>
        /// Sets one key and keeps every other line, in the file's own encoding; a missing key is appended. On failure the
        /// Windows error code is the low word of the exception's HResult, 5 for access denied.
        /// </summary>
        public bool TryWrite(string key, string value, out int win32Error)
        {
            try
            {
                var lines = new List<string>();
                Encoding encoding = EveryByte;
                if (File.Exists(Path))
                {
                    // A byte order mark, if any, tells the encoding; else the bytes are kept as they are.
                    using (var reader = new StreamReader(Path, EveryByte, true))
                    {
                        for (string line; (line = reader.ReadLine()) != null;)
                        {
                            lines.Add(line);
                        }
                        encoding = reader.CurrentEncoding;
                    }
                }
                int index = lines.FindIndex(line => KeyOf(line) == key.ToLowerInvariant());
                if (index < 0)
                {
                    lines.Add(key + "=" + value);
                }
                else
                {
                    lines[index] = key + "=" + value;
                }
                File.WriteAllText(Path, string.Join("\r\n", lines) + "\r\n", encoding);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                win32Error = e.HResult & 0xFFFF;
                return false;
            }
            win32Error = 0;
            return true;
        }

        private string Read(string key)
        {
            if (!File.Exists(Path))
            {
                return null;
            }
            // Keys are matched without regard to case or the spaces around them. The value is
            // returned raw, spaces and all.
            string line = File.ReadAllLines(Path).FirstOrDefault(l => KeyOf(l) == key.ToLowerInvariant());
            return line?.Substring(line.IndexOf('=') + 1);
        }

        private static string KeyOf(string line)
        {
            int equals = line.IndexOf('=');
            return equals < 0 ? null : line.Substring(0, equals).Trim().ToLowerInvariant();
        }
    }
}
