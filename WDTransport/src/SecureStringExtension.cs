/*
 * Converts between string and SecureString and stores a password as Base64 text protected with
 * ProtectedData under a fixed entropy. ConvertToEncryptedString and ConvertToEncryptedSecureString
 * form a pair. The first encodes the plaintext as UTF-16, protects it and Base64-encodes the
 * result; the second reverses each step and returns a read-only SecureString.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace WDTransport
{
    public static class SecureStringExtension
    {
        /// <summary>
        /// Protect and Unprotect must receive the same entropy, so changing it makes every
        /// previously stored string fail to decrypt.
        /// </summary>
        static byte[] entropy = { 0x01, 0x02, 0x03, 0x04 };

        /// <summary>
        /// Converts to unsecurestring.
        /// </summary>
        /// <param name="securePassword">The secure password.</param>
        /// <returns></returns>
        public static string ConvertToUnsecureString(this SecureString securePassword)
        {
            if (securePassword == null)
            {
                throw new ArgumentNullException("securePassword");
            }

            // Stays zero until the copy succeeds; the finally block zeroes the unmanaged copy
            // before freeing it.
            IntPtr unmanagedString = IntPtr.Zero;

            try
            {
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                return Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }

        public static SecureString ConvertToSecureString(this string password)
        {
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }

            var chars = password.ToCharArray();
            SecureString securePassword = new SecureString();
            foreach (char c in chars)
            {
                securePassword.AppendChar(c);
            }
            // Once read-only, any later AppendChar throws InvalidOperationException. An empty
            // password yields an empty SecureString.
            securePassword.MakeReadOnly();

            return securePassword;
        }

        public static string ConvertToEncryptedString(this SecureString securePassword)
        {
            if (securePassword == null)
            {
                throw new ArgumentNullException("securePassword");
            }

            // The UTF-16 bytes match the Encoding.Unicode.GetString call in
            // ConvertToEncryptedSecureString.
            byte[] bytes = Encoding.Unicode.GetBytes(securePassword.ConvertToUnsecureString());

            // CurrentUser scope ties the ciphertext to this user's account, so no other account on
            // this computer can decrypt it.
            return Convert.ToBase64String(ProtectedData.Protect(bytes, entropy, DataProtectionScope.CurrentUser));
        }

        public static SecureString ConvertToEncryptedSecureString(this string password)
        {
            // Expects the Base64 output of ConvertToEncryptedString; text that is not Base64 makes
            // FromBase64String throw a FormatException. A string stored before in LocalMachine scope
            // still reads.
            byte[] encrypted = Convert.FromBase64String(password), decrypt;
            try
            {
                decrypt = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                // If this second attempt also fails, its CryptographicException reaches the
                // caller.
                decrypt = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.LocalMachine);
            }
            return Encoding.Unicode.GetString(decrypt).ConvertToSecureString();
        }
    }
}
