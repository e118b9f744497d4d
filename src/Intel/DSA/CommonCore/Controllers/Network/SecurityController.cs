using System;
using System.Security.Cryptography;

namespace Intel.DSA.CommonCore.Controllers.Network
{
    public static class SecurityController
    {
        public static bool ValidateUri(Uri uri)
        {
            return uri != null && uri.IsAbsoluteUri && uri.Scheme == Uri.UriSchemeHttps;
        }

        /// <summary>
        /// The SHA-256 of the content in upper-case hex, as the X-DSA-Hash header carries it.
        /// </summary>
        public static string CalculateDsaHash(byte[] content)
        {
            return Convert.ToHexString(SHA256.HashData(content));
        }
    }
}
