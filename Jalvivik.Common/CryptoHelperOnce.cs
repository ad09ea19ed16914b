/*
 * Keeps one CryptoHelper, created and keyed on first use under a lock, and routes the static
 * EncryptW and DecryptW through it; Reset closes it so the next call keys a new one. The
 * SecureString helpers work apart from it.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Jalvivik.Common
{
    /// <summary>
    /// One CryptoHelper for the program's own values and files (packets, settings, proxy file),
    /// made on first use. Encoded hidden strings are not decoded: DecryptEncodedWString gives back
    /// the default it is handed.
    /// </summary>
    public static class CryptoHelperOnce
    {
        /// <summary>
        /// Both are compile-time strings, so every process built with the same brand hands CreateW
        /// the same password and salt.
        /// </summary>
        private const string Password = GlobalVar.BRAND_NAME_NO_SPACES + ".Settings";
        private const string Salt = GlobalVar.BRAND_NAME_NO_SPACES + ".Settings.Salt";
        private static readonly object _locker = new object();
        private static CryptoHelper _crypto;

        private static CryptoHelper Crypto()
        {
            lock (_locker)
            {
                if (_crypto == null)
                {
                    var crypto = new CryptoHelper();
                    // On failure nothing is cached and null is returned, so the next call tries
                    // again; EncryptW and DecryptW then return false with a null output.
                    if (!crypto.CreateW(Password, Salt))
                    {
                        return null;
                    }

                    _crypto = crypto;
                }

                return _crypto;
            }
        }

        internal static void Reset()
        {
            lock (_locker)
            {
                // Reset takes the same lock as Crypto(), so creating and clearing the helper never
                // overlap.
                _crypto?.Close();
                _crypto = null;
            }
        }

        public static bool EncryptW(string plainText, out string encrypted)
        {
            encrypted = null;
            CryptoHelper crypto = Crypto();
            return crypto != null && crypto.EncryptW(plainText, out encrypted);
        }

        public static bool DecryptW(string encrypted, out string plainText)
        {
            plainText = null;
            CryptoHelper crypto = Crypto();
            return crypto != null && crypto.DecryptW(encrypted, out plainText);
        }

        /// <summary>Hidden strings are not in the tree and are not decoded: returns defaultValue.</summary>
        public static string DecryptEncodedWString(string encoded, string defaultValue = "")
        {
            return defaultValue;
        }

        public static SecureString ToSecureString(string text)
        {
            var secure = new SecureString();
            // A null text gives an empty read-only SecureString.
            foreach (char c in text ?? string.Empty)
            {
                secure.AppendChar(c);
            }

            secure.MakeReadOnly();
            return secure;
        }

        public static string ToPlainString(SecureString secure)
        {
            if (secure == null)
            {
                return string.Empty;
            }

            // The BSTR is an unmanaged plain copy; ZeroFreeBSTR in finally wipes and frees it even
            // if PtrToStringBSTR throws, though the returned string still holds the text.
            IntPtr bstr = Marshal.SecureStringToBSTR(secure);
            try
            {
                return Marshal.PtrToStringBSTR(bstr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(bstr);
            }
        }
    }
}
