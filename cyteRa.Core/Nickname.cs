/*
 * Checks a nickname against the length and character rules in a fixed order and returns the
 * message of the first rule that fails, or null when every rule passes.
 */
using System;

namespace cyteRa.Core
{
    /// <summary>
    /// Nickname rules: 3 to 16 characters, printable ASCII only.
    /// </summary>
    public static class Nickname
    {
        public const int MinLength = 3;
        public const int MaxLength = 16;

        /// <summary>
        /// Returns null when the nickname is valid, otherwise an English sentence.
        /// </summary>
        public static string Validate(string nickname)
        {
            // Null, empty and too-short input all get the same message; "ab" fails here.
            if (string.IsNullOrEmpty(nickname) || nickname.Length < MinLength)
            {
                return $"The nickname must be at least {MinLength} characters long.";
            }

            if (nickname.Length > MaxLength)
            {
                return $"The nickname can be at most {MaxLength} characters long.";
            }

            foreach (char c in nickname)
            {
                // Only 0x20 (space) through 0x7E (~) pass, so tabs, control characters and
                // non-ASCII letters are rejected.
                if (c < 0x20 || c > 0x7E)
                {
                    return "The nickname can only contain letters A-Z, digits, spaces "
                           + "and the usual punctuation (no umlauts or other special "
                           + "characters).";
                }
            }

            // This runs after the character check, so only plain spaces can be trimmed: "Bob "
            // fails here while "Bo b" passes.
            if (nickname.Trim() != nickname)
            {
                return "The nickname can't start or end with a space.";
            }

            return null;
        }
    }
}
