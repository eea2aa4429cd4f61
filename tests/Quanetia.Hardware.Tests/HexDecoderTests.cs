/*
 * Checks how HexDecoder turns Intel HEX, raw binary and .dat files into one image buffer, with an
 * execution start address and a map of which 512-byte blocks hold data, and which inputs it
 * refuses and with which messages. Input files are written with the TestFiles helpers into a
 * folder of the test's own.
 */
using System;
using System.IO;
using Quanetia.Hardware.Intel;
using Xunit;
using static Quanetia.Hardware.Tests.TestFiles;

namespace Quanetia.Hardware.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh folder, and Dispose
    /// deletes that folder with everything in it.
    /// </summary>
    public class HexDecoderTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "hexdecoder-" + Guid.NewGuid().ToString("N"));

        public HexDecoderTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void HexRecordsFillTheImageAndMarkTheirBlocks()
        {
            string path = Path.Combine(folder, "app.hex");
            byte[] low = Pattern(32, 1);
            byte[] high = Pattern(16, 2);
            // 0x40000 lies past the first linear segment, so an extended linear address record
            // comes before it.
            WriteHex(path, 0x400003C0, true, At(0x100, low), At(0x40000, high));

            HexDecoder decoder = new HexDecoder();
            decoder.ReadFile(path);

            byte[] buffer = decoder.GetBuffer();
            // Bytes 0x100..0x11F hold low, and 0x120, the first byte after them, is still 0xFF,
            // the fill for addresses that no record covers.
            Assert.Equal(low, Slice(buffer, 0x100, 32));
            Assert.Equal(high, Slice(buffer, 0x40000, 16));
            Assert.Equal(0xFF, buffer[0x120]);
            Assert.Equal(0x400003C0u, decoder.ExecutionStartAddress);
            // Blocks are 512 bytes: low sits in block 0 and high in block 0x40000 / 512 = 512.
            // That makes two valid blocks, leaves block 1 (0x200..0x3FF) empty, and the expected
            // maximum is 512, the index of the highest block with data.
            Assert.Equal(2, decoder.GetValidBlockCount());
            Assert.Equal(0x40000 / 512, decoder.GetMaxBlockCount());
            Assert.True(decoder.IsBlockValid(0));
            Assert.False(decoder.IsBlockValid(1));
        }

        [Fact]
        public void BadHexAndUnknownFilesAreRefused()
        {
            string noEnd = Path.Combine(folder, "noend.hex");
            WriteHex(noEnd, null, false, At(0, Pattern(16, 3)));
            HexDecoder decoder = new HexDecoder();
            // Passing false to WriteHex leaves out the end record, and the read fails with this
            // message.
            Assert.Equal("End of hex file not found", Assert.Throws<Exception>(() => decoder.ReadFile(noEnd)).Message);

            // The offset of a load that failed does not shift the next load.
            Assert.Throws<Exception>(() => decoder.ReadHexFile(noEnd, 0x100));
            string app = Path.Combine(folder, "app.hex");
            WriteHex(app, null, true, At(0x200, Pattern(16, 4)));
            decoder.ReadHexFile(app);
            Assert.Equal(Pattern(16, 4), Slice(decoder.GetBuffer(), 0x200, 16));

            string unknown = Path.Combine(folder, "bad.hex");
            // This is a type 07 record with a correct checksum (0x100 - 0x07 = 0xF9), so the
            // refusal comes from the record type, not from the checksum.
            File.WriteAllText(unknown, ":00000007F9\r\n");
            Assert.StartsWith("Unknown Record at line 1", Assert.Throws<Exception>(() => decoder.ReadFile(unknown)).Message);

            // a.txt is never created, yet the error names its extension, so the extension is
            // checked before the file is looked for; a missing .dat gets the not-found message
            // instead.
            Assert.Equal("'.txt' is an invalid file type",
                Assert.Throws<HexDecoder.HexDecoderException>(() => decoder.ReadFile(Path.Combine(folder, "a.txt"))).Message);
        }

        [Fact]
        public void BinaryFileIsTheImageFromAddressZero()
        {
            string path = Path.Combine(folder, "app.bin");
            // 1100 bytes span blocks 0..2 (1100 / 512 rounded up is 3), hence three valid blocks.
            byte[] image = Pattern(1100, 4);
            File.WriteAllBytes(path, image);

            HexDecoder decoder = new HexDecoder();
            decoder.ReadFile(path);

            Assert.Equal(image, Slice(decoder.GetBuffer(), 0, image.Length));
            // A binary file carries no start address, so the decoder keeps its FLASH default.
            Assert.Equal(HexDecoder.DefaultExecutionStartAddressFLASH, decoder.ExecutionStartAddress);
            Assert.Equal(3, decoder.GetValidBlockCount());
        }

        [Fact]
        public void DatFileIsDecryptedAndUnzipped()
        {
            byte[] image = Blank(4096);
            Array.Copy(Pattern(600, 5), 0, image, 2048, 600);
            string path = Path.Combine(folder, "app.dat");
            // Dat builds the file from image under DatPassword, and ReadFile must read it back
            // with that same password.
            File.WriteAllBytes(path, Dat(image, DatPassword));

            HexDecoder decoder = new HexDecoder();
            decoder.BufferSize = 4096;
            decoder.ReadFile(path);

            Assert.Equal(image, Slice(decoder.GetBuffer(), 0, image.Length));
            // The pattern covers bytes 2048..2647, which are blocks 4 and 5, so two blocks are
            // valid and the highest is 5.
            Assert.Equal(2, decoder.GetValidBlockCount());
            Assert.Equal(5, decoder.GetMaxBlockCount());
        }

        [Fact]
        public void DatFileUnderAnotherPasswordOrMissingIsRefused()
        {
            string path = Path.Combine(folder, "other.dat");
            File.WriteAllBytes(path, Dat(Pattern(512, 6), "another password"));
            HexDecoder decoder = new HexDecoder();

            // A file made under another password fails as a HexDecoderException whose message
            // starts with Read failed.
            Assert.StartsWith("Read failed.", Assert.Throws<HexDecoder.HexDecoderException>(() => decoder.ReadFile(path)).Message);

            string missing = Path.Combine(folder, "missing.dat");
            Assert.Equal("'" + missing + "' not found", Assert.Throws<HexDecoder.HexDecoderException>(() => decoder.ReadFile(missing)).Message);
        }
    }
}
