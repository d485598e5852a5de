/*
 * Writes the host, nickname and player ID into bgset.ini one key at a time and stops at the first
 * key the ini refuses, reporting that key and its Win32 error.
 */
using System;

namespace cyteRa.Core
{
    /// <summary>
    /// Keeps bgset.ini current so the game still starts without the launcher.
    /// </summary>
    public static class LegacyBridge
    {
        public static bool TryWrite(BgSetIni ini, string host, PlayerProfile profile,
                                    out string failedKey, out int win32Error)
        {
            (string Key, string Value)[] writes =
            {
                ("Host", host ?? ""),
                ("Nickname", profile.Nickname ?? ""),
                ("GameID", profile.PlayerId.ToString())
            };
            foreach ((string key, string value) in writes)
            {
                // Keys written before a failing key are not rolled back, so bgset.ini can end up
                // partly updated.
                if (!ini.TryWrite(key, value, out win32Error))
                {
                    failedKey = key;
                    return false;
                }
            }
            failedKey = null;
            win32Error = 0;
            return true;
        }
    }
}
