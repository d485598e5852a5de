// Stand-in for the library of the host's LAN service (bgt5lms): see ServiceProtocol.cs.
using System;
using System.Security.Cryptography;

namespace bgt5lms
{
    public static class HostSync
    {
        /// <summary>The content hash LIST and GET replies carry: lowercase SHA-256 hex.</summary>
        public static string Hash(byte[] content)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
