using System;

namespace cyteRa.Core
{
    /// <summary>
    /// A profile could not be read, written or found. The message is English and ready
    /// to be shown to the user as it is.
    /// </summary>
    public sealed class ProfileStoreException : Exception
    {
        /// <summary>
        /// Keeps the original exception as the inner one, so the details behind the user message
        /// aren't lost.
        /// </summary>
        public ProfileStoreException(string message, Exception inner = null)
            : base(message, inner)
        {
        }
    }
}
