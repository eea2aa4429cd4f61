using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Quanetia.Hardware.Tests
{
    /// <summary>
    /// Firmware files made for the tests: Intel hex, and .dat images (gzip, then Rijndael under
    /// the password the library decodes with).
    /// </summary>
    public static class TestFiles
    {
        public const string DatPassword = "DAT_FILE_PASSWORD_PLACEHOLDER";

        /// <summary>
        /// A pattern that differs from byte to byte and block to block.
        /// </summary>
        public static byte[] Pattern(int count, int seed)
        {
            byte[] data = new byte[count];
            for (int i = 0; i < count; i++)
            {
                data[i] = (byte)(i * 7 + seed);
            }
            return data;
        }

        /// <summary>
        /// An image of erased flash: every byte 0xFF.
        /// </summary>
        public static byte[] Blank(int count)
        {
            byte[] data = new byte[count];
            for (int i = 0; i < count; i++)
            {
                data[i] = 0xFF;
            }
            return data;
        }

        public static byte[] Slice(byte[] data, int start, int count)
        {
            byte[] part = new byte[count];
            System.Array.Copy(data, start, part, 0, count);
            return part;
        }

        /// <summary>
        /// Data records of up to 16 bytes for each (address, data) pair, an extended linear
        /// address record where the upper address word changes, an optional start linear
        /// address, and the end-of-file record unless left out.
        /// </summary>
        public static void WriteHex(string path, uint? start, bool endOfFile, params KeyValuePair<uint, byte[]>[] blocks)
        {
            StringBuilder sb = new StringBuilder();
            uint upper = 0;
            foreach (KeyValuePair<uint, byte[]> block in blocks)
            {
                for (int i = 0; i < block.Value.Length; i += 16)
                {
                    uint address = block.Key + (uint)i;
                    if ((address >> 16) != upper)
                    {
                        upper = address >> 16;
                        Record(sb, 0, 4, new byte[] { (byte)(upper >> 8), (byte)upper });
                    }
                    byte[] data = new byte[System.Math.Min(16, block.Value.Length - i)];
                    System.Array.Copy(block.Value, i, data, 0, data.Length);
                    Record(sb, (ushort)address, 0, data);
                }
            }
            if (start.HasValue)
            {
                uint s = start.Value;
                Record(sb, 0, 5, new byte[] { (byte)(s >> 24), (byte)(s >> 16), (byte)(s >> 8), (byte)s });
            }
            if (endOfFile)
            {
                Record(sb, 0, 1, new byte[0]);
            }
            File.WriteAllText(path, sb.ToString());
        }

        private static void Record(StringBuilder sb, ushort address, byte type, byte[] data)
        {
            int sum = data.Length + (address >> 8) + (address & 0xFF) + type;
            sb.Append(':').Append(data.Length.ToString("X2")).Append(address.ToString("X4")).Append(type.ToString("X2"));
            foreach (byte b in data)
            {
                sb.Append(b.ToString("X2"));
                sum += b;
            }
            sb.Append(((byte)(-sum)).ToString("X2")).Append("\r\n");
        }

        public static KeyValuePair<uint, byte[]> At(uint address, byte[] data)
        {
            return new KeyValuePair<uint, byte[]>(address, data);
        }

        /// <summary>
        /// The image gzipped, then encrypted as the library's EncDec decrypts it.
        /// </summary>
        public static byte[] Dat(byte[] image, string password)
        {
            MemoryStream gz = new MemoryStream();
            using (GZipStream zip = new GZipStream(gz, CompressionMode.Compress))
            {
                zip.Write(image, 0, image.Length);
            }
            byte[] packed = gz.ToArray();
            Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(password, new byte[] { 0x51, 0x75, 0x61, 0x6E, 0x65, 0x74, 0x69, 0x61 });
            using (RijndaelManaged alg = new RijndaelManaged())
            {
                alg.Key = pdb.GetBytes(32);
                alg.IV = pdb.GetBytes(16);
                return alg.CreateEncryptor().TransformFinalBlock(packed, 0, packed.Length);
            }
        }
    }
}
