using System;
using System.Globalization;
using System.Security.Cryptography;

namespace cyteRa.Core
{
    /// <summary>
    /// Generates and parses player IDs.
    /// </summary>
    public static class PlayerId
    {
        public const int NewIdMin = 2000000000;
        /// <summary>
        /// Generate yields 2,000,000,000 to 2,099,999,998; this bound itself is never produced.
        /// </summary>
        public const int NewIdMaxExclusive = 2099999999;

        public static int Generate()
        {
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                return Generate(rng);
            }
        }

        /// <summary>
        /// Uniform: only values below 42 x 99,999,999 are accepted, so each of the
        /// 99,999,999 IDs is hit by exactly 42 of them. About 1.02 draws are needed
        /// on average.
        /// </summary>
        public static int Generate(RandomNumberGenerator rng)
        {
            var buffer = new byte[4];
            while (true)
            {
                rng.GetBytes(buffer);
                uint value = BitConverter.ToUInt32(buffer, 0);
                // 4,199,999,958 is 42 x 99,999,999. The 94,967,338 higher values of the 2^32
                // range, about 2.2%, are redrawn.
                if (value < 4199999958u)
                {
                    // Example: 123 gives 2,000,000,123, and 99,999,999 wraps to 2,000,000,000.
                    return NewIdMin + (int)(value % 99999999u);
                }
            }
        }

        public static bool TryParse(string text, out int id)
        {
            id = 0;
            // NumberStyles.None allows digits only, with no sign, separators or surrounding
            // whitespace, hence the Trim. Zero and values above int.MaxValue fail. IDs outside the
            // generated range are accepted.
            if (text == null || !int.TryParse(text.Trim(), NumberStyles.None,
                                              CultureInfo.InvariantCulture, out int parsed)
                || parsed <= 0)
            {
                return false;
            }

            id = parsed;
            return true;
        }
    }
}
