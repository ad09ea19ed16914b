namespace Jalvivik.Common
{
    /// <summary>
    /// The service's handle on CryptoHelperOnce: Init makes the key at start, DeInit drops it at
    /// stop. What it encrypts, CryptoHelperOnce.DecryptW reads back.
    /// </summary>
    public class CryptoHelperOnceV2
    {
        /// <summary>
        /// The one instance. The constructor is private.
        /// </summary>
        public static CryptoHelperOnceV2 Instance { get; } = new CryptoHelperOnceV2();

        private CryptoHelperOnceV2()
        {
        }

        public bool Init()
        {
            string probe;
            // The empty string is encrypted only to force the key to be made and to check that it
            // works. The cipher text is discarded.
            return CryptoHelperOnce.EncryptW(string.Empty, out probe);
        }

        public void DeInit()
        {
            // After DeInit, any later encrypt or decrypt derives the key again.
            CryptoHelperOnce.Reset();
        }

        public bool EncryptW(string plainText, out string encrypted)
        {
            return CryptoHelperOnce.EncryptW(plainText, out encrypted);
        }
    }
}
