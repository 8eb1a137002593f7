using System;
using System.Text;
using System.Security.Cryptography;

namespace Acquisition_Agent.Wrappers.OAuth
{
    public static class OAuthPkceHelper
    {
        /// <summary>
        /// 32 random bytes become 44 Base64 characters, which is 43 after the single '=' is
        /// dropped. '+' and '/' become '-' and '_'.
        /// </summary>
        public static string GenerateCodeVerifier()
        {
            // Generate 32 octect random string that
            // conforms to RFC spec of [A–Z][a–z][0–9]-.+=_
            var buffer = new byte[32];
            // Uses the cryptographic generator, not System.Random.
            var rand = RandomNumberGenerator.Create();
            rand.GetBytes(buffer);

            // Convert to string in proper format

            string verifier = Convert.ToBase64String(buffer)
                .Replace("+", "-")
                .Replace("/", "_")
                .Replace("=", "");

            return verifier;
        }

        /// <summary>
        /// Produces the S256 challenge, the unpadded Base64url encoding of SHA-256 over the
        /// verifier. The 32-byte hash always gives 43 characters.
        /// </summary>
        public static string GenerateChallengeCode(string verifier)
        {
            // Generate the SHA256 byte string of the verifier
            byte[] verifierByteArray = Encoding.UTF8.GetBytes(verifier);

            var sha256 = SHA256.Create();
            byte[] hashBytes = sha256.ComputeHash(verifierByteArray);

            // Convert to string in proper format
            string challenge = Convert.ToBase64String(hashBytes)
                .Replace("+", "-")
                .Replace("/", "_")
                .Replace("=", "");

            return challenge;
        }
    }
}
