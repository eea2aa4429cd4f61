using System.IO;
using System.Security.Cryptography;

namespace Quanetia.Hardware.Security
{
    /// <summary>
    /// Rijndael decryption of firmware images, with key and IV derived from a password.
    /// </summary>
    public class EncDec
    {
        /// <summary>
        /// Salt for deriving the key and IV from the password.
        /// </summary>
        private static readonly byte[] salt = new byte[] { 0x51, 0x75, 0x61, 0x6E, 0x65, 0x74, 0x69, 0x61 };

        /// <summary>
        /// Decrypts data with a 256-bit key and 128-bit IV taken, in that order, from the
        /// password's PBKDF2 bytes; a wrong password or damaged data throws CryptographicException.
        /// </summary>
        public static byte[] Decrypt(byte[] data, string password)
        {
            Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(password, salt);
            using (RijndaelManaged alg = new RijndaelManaged())
            {
                alg.Key = pdb.GetBytes(32);
                alg.IV = pdb.GetBytes(16);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, alg.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(data, 0, data.Length);
                    }
                    return ms.ToArray();
                }
            }
        }
    }
}
