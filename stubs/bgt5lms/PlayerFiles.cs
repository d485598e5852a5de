// Stand-in for the library of the host's LAN service (bgt5lms): see ServiceProtocol.cs.
using System.Globalization;

namespace bgt5lms
{
    public static class PlayerFiles
    {
        /// <summary>
        /// True only for data/&lt;name&gt;_&lt;playerId&gt; and public/&lt;playerId&gt;_&lt;number&gt;:
        /// no other folder, no subfolder, no other player's file.
        /// </summary>
        public static bool TryParseSyncPath(string path, uint playerId, out string scope, out string fileName)
        {
            string[] parts = (path ?? "").Split('/');
            scope = parts[0];
            fileName = parts.Length == 2 ? parts[1] : "";
            string id = playerId.ToString(CultureInfo.InvariantCulture);
            if (fileName.IndexOfAny(new[] { '\\', ':' }) >= 0) return false;
            if (scope == "data")
                return fileName.Length > id.Length + 1 && fileName.EndsWith("_" + id, System.StringComparison.Ordinal);
            return scope == "public" && fileName.StartsWith(id + "_", System.StringComparison.Ordinal)
                   && fileName.Length > id.Length + 1
                   && uint.TryParse(fileName.Substring(id.Length + 1), NumberStyles.None, CultureInfo.InvariantCulture, out _);
        }
    }
}
