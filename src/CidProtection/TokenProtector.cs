/*
 * Converts a string to and from Windows DPAPI ciphertext in current-user scope with no extra
 * entropy, storing the ciphertext as Base64; only the same Windows user account can read it back.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace CidProtection
{
    internal static class TokenProtector
    {
        public static string Protect(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return string.Empty;
            }

            return Convert.ToBase64String(
                ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(plainText),
                    null,
                    DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Returns empty instead of throwing when the text is blank, is not valid Base64, or cannot
        /// be decrypted (for example when another user wrote it), so callers see a missing value
        /// rather than an error.
        /// </summary>
        public static string Unprotect(string protectedText)
        {
            if (string.IsNullOrWhiteSpace(protectedText))
            {
                return string.Empty;
            }

            try
            {
                return Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(
                        Convert.FromBase64String(protectedText),
                        null,
                        DataProtectionScope.CurrentUser));
            }
            catch (FormatException)
            {
                return string.Empty;
            }
            catch (CryptographicException)
            {
                return string.Empty;
            }
        }
    }
}
