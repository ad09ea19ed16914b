/*
 * Derives one instance's 32-byte key in CreateW, which EncryptW and DecryptW then use and Close or
 * Dispose wipe. CreateW must run first: without a key, setting aes.Key throws and both methods
 * return false. The machine key is static; it is read or created once per process under a lock and
 * shared by all instances. Failures are logged and returned as false. That includes a machine key
 * file of the wrong length, which throws inside MachineKey and ends as CreateW's false.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Jalvivik.Common
{
    /// <summary>
    /// Encrypts the program's own files and values: AES-256 (CBC, a random IV before each cipher
    /// text) under a key derived (PBKDF2) from the password, the salt and this machine's key, a
    /// random key kept in the data folder's Config\machine.key and made on first use. Text is taken
    /// as UTF-16 ("W") and the cipher text given as Base64.
    /// </summary>
    public class CryptoHelper : IDisposable
    {
        private static readonly object _machineKeyLocker = new object();
        private static byte[] _machineKey;
        private byte[] _key;

        private static byte[] MachineKey()
        {
            lock (_machineKeyLocker)
            {
                // Cached after the first load, so the file is read once per process.
                if (_machineKey == null)
                {
                    string path = Path.Combine(Directories.GetConfigFolder(), "machine.key");
                    if (!File.Exists(path))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        byte[] key = new byte[32];
                        using (var rng = RandomNumberGenerator.Create())
                        {
                            rng.GetBytes(key);
                        }

                        try
                        {
                            // CreateNew fails when the file already exists, so two processes
                            // racing cannot overwrite each other's key; the loser drops its own
                            // and reads the winner's below.
                            using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            {
                                file.Write(key, 0, key.Length);
                            }
                        }
                        catch (IOException)
                        {
                            // another process made it first: read theirs
                        }
                    }

                    byte[] stored = File.ReadAllBytes(path);
                    // Only exactly 32 bytes are accepted; a short or damaged file stops key
                    // derivation.
                    if (stored.Length != 32)
                    {
                        throw new CryptographicException("Bad machine key file: " + path);
                    }

                    _machineKey = stored;
                }

                return _machineKey;
            }
        }

        public bool CreateW(string password, string salt)
        {
            try
            {
                // The salt is the given salt, "|" and the machine key in Base64, so the same
                // password and salt give different keys on different machines; a null password or
                // salt counts as empty.
                byte[] saltBytes = Encoding.Unicode.GetBytes((salt ?? string.Empty) + "|" + Convert.ToBase64String(MachineKey()));
                // Runs 10000 PBKDF2 iterations; the 32 bytes taken make an AES-256 key.
                using (var kdf = new Rfc2898DeriveBytes(Encoding.Unicode.GetBytes(password ?? string.Empty), saltBytes, 10000))
                {
                    _key = kdf.GetBytes(32);
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("CryptoHelper CreateW - Error - " + ex.Message);
                return false;
            }
        }

        public bool EncryptW(string plainText, out string encrypted)
        {
            encrypted = null;
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Key = _key;
                    // A fresh random IV per call makes the same text encrypt differently each
                    // time.
                    aes.GenerateIV();
                    byte[] plain = Encoding.Unicode.GetBytes(plainText ?? string.Empty);
                    using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    {
                        byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                        // The output is the 16-byte IV followed by the cipher text. Example: "abc"
                        // is 6 bytes in UTF-16, padded to one 16-byte block, so the total is 32
                        // bytes, or 44 Base64 characters.
                        byte[] all = new byte[aes.IV.Length + cipher.Length];
                        Buffer.BlockCopy(aes.IV, 0, all, 0, aes.IV.Length);
                        Buffer.BlockCopy(cipher, 0, all, aes.IV.Length, cipher.Length);
                        encrypted = Convert.ToBase64String(all);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("CryptoHelper EncryptW - Error - " + ex.Message);
                return false;
            }
        }

        public bool DecryptW(string encrypted, out string plainText)
        {
            plainText = null;
            try
            {
                byte[] all = Convert.FromBase64String(encrypted);
                using (Aes aes = Aes.Create())
                {
                    aes.Key = _key;
                    // BlockSize is 128 bits, so 16 bytes, the length of the IV that EncryptW
                    // writes first.
                    byte[] iv = new byte[aes.BlockSize / 8];
                    Buffer.BlockCopy(all, 0, iv, 0, iv.Length);
                    aes.IV = iv;
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        // A wrong key or damaged data usually fails the padding check and throws
                        // into false; input shorter than 16 bytes throws at the copy above.
                        plainText = Encoding.Unicode.GetString(decryptor.TransformFinalBlock(all, iv.Length, all.Length - iv.Length));
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("CryptoHelper DecryptW - Error - " + ex.Message);
                return false;
            }
        }

        public void Close()
        {
            if (_key != null)
            {
                // Zeroes the key bytes before dropping them; after this, CreateW must run again
                // before any encrypting or decrypting.
                Array.Clear(_key, 0, _key.Length);
                _key = null;
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
