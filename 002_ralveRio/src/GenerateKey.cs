/*
 * Generates keys for the account requests that take one.
 */
using System;
using System.Security.Cryptography;

namespace ralveRio
{
    internal static class GenerateKey
    {
        /// <summary>
        /// A new random 256-bit key, Base64-encoded; every call returns a fresh one.
        /// </summary>
        public static string GetKey()
        {
            byte[] key = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(key);
            return Convert.ToBase64String(key);
        }
    }
}
