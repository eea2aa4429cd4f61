/*
 * Drives each AVG operation end to end over a SerialLine, whose option string sets what answers at
 * the far end. That can be a bootloader for a named part, optionally writing its flash to a file,
 * returning a chosen result code or keeping one sector programmed, or an application reporting a
 * product name. A test builds its image with the TestFiles helpers, opens the driver and
 * subscribes to its events before the operation so every report is caught. It then runs one
 * operation, closes, and checks the return values, the driver's properties, the events and the
 * flash file read back through PathOf.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Quanetia.Hardware.Data;
using Quanetia.Hardware.Intel;
using Quanetia.Hardware.Programming;
using Xunit;
using static Quanetia.Hardware.Tests.TestFiles;

namespace Quanetia.Hardware.Tests
{
    /// <summary>
    /// The library's AVG operations as a production-line caller runs them, over a pty pair to the
    /// stubs/HandyCAN3Device stand-in.
    /// </summary>
    public class AVGTests
    {
        /// <summary>
        /// A test image linked to run from RAM: its vector block, a second block, and a start
        /// address of 0x400003C0.
        /// </summary>
        private static string RamTestImage(SerialLine line)
        {
            string hex = line.PathOf("test.hex");
            WriteHex(hex, HexDecoder.DefaultExecutionStartAddressRAM, true, At(0x40000000, Pattern(64, 7)), At(0x40000200, Pattern(512, 8)));
            return hex;
        }

        /// <summary>
        /// Opens at the driver's ProgrammingBaudRate and enters the bootloader, asserting both,
        /// then returns the same instance with its own type so a test keeps its concrete driver.
        /// </summary>
        private static T Opened<T>(SerialLine line, T avg) where T : AVG
        {
            Assert.True(avg.Open(line.HostEnd, avg.ProgrammingBaudRate));
            Assert.True(avg.EnterBootloader());
            return avg;
        }

        [Fact]
        public void ProductionTestFromRamReportsThePassAndTheUniqueId()
        {
            using (SerialLine line = new SerialLine("--part lpc2129 --flash-out {dir}/flash.bin"))
            {
                AVG500 avg = Opened(line, new AVG500());
                List<string> progress = new List<string>();
                avg.OnProgress += (o, e) => progress.Add(e.Description);
                byte result = 0;

                // The result byte 0x31 is the character '1'. The last progress line names the pass
                // and the unique ID, and the flash file must still be blank afterwards, unlike in
                // the flash-linked test below.
                Assert.True(avg.RunProductionTest(RamTestImage(line), 0x3C0, ref result));
                avg.Close();

                Assert.Equal(0x31, result);
                Assert.Equal("0123456789ABCDEF", avg.UniqueID);
                Assert.Equal("TEST PASSED ... OK, ID = 0x0123456789ABCDEF", progress[progress.Count - 1]);
                byte[] flash = File.ReadAllBytes(line.PathOf("flash.bin"));
                Assert.Equal(Blank(flash.Length), flash);
            }
        }

        [Fact]
        public void ProductionTestFromFlashRunsAfterTheBootDelay()
        {
            using (SerialLine line = new SerialLine("--part lpc2129 --flash-out {dir}/flash.bin"))
            {
                string hex = line.PathOf("test.hex");
                byte[] code = Pattern(600, 9);
                // This image is linked for flash, with its 600 bytes at 0x200 and start address
                // 0x3C0. RunProductionTest gets the same 0x3C0 here as for the RAM image, whose
                // start is 0x400003C0.
                WriteHex(hex, 0x3C0, true, At(0x200, code));
                AVG500 avg = new AVG500();
                Assert.Equal(2, avg.LoadFile(hex));
                Opened(line, avg);
                // The reset comes after entering the bootloader and before the test; afterwards
                // the 600 code bytes must sit at 0x200 in the flash file.
                Assert.True(avg.HardwareReset());
                byte result = 0;

                Assert.True(avg.RunProductionTest(hex, 0x3C0, ref result));
                avg.Close();

                Assert.Equal(0x31, result);
                Assert.Equal("0123456789ABCDEF", avg.UniqueID);
                Assert.Equal(code, Slice(File.ReadAllBytes(line.PathOf("flash.bin")), 0x200, 600));
            }
        }

        [Theory]
        [InlineData(typeof(AVG600))]
        [InlineData(typeof(AVG650))]
        public void ProductionTestReadsTheImeiOfGsmUnits(Type driver)
        {
            using (SerialLine line = new SerialLine("--part lpc2129"))
            {
                // Activator builds whichever GSM driver the theory names; both drivers must read
                // the same IMEI and report it as an information event.
                AVG avg = Opened(line, (AVG)Activator.CreateInstance(driver));
                List<string> information = new List<string>();
                avg.OnInformation += (o, e) => information.Add(e.Description);
                byte result = 0;

                Assert.True(avg.RunProductionTest(RamTestImage(line), 0x3C0, ref result));
                avg.Close();

                Assert.Equal("356938035643809", avg.IMEI);
                Assert.Contains("IMEI = 356938035643809", information);
            }
        }

        [Fact]
        public void FailingResultCodeIsReportedByName()
        {
            using (SerialLine line = new SerialLine("--part lpc2129 --result 34"))
            {
                AVG500 avg = Opened(line, new AVG500());
                List<string> progress = new List<string>();
                avg.OnProgress += (o, e) => progress.Add(e.Description);
                byte result = 0;

                // The --result 34 option makes the unit answer 0x34, the character '4'. That fails
                // the run, and the code is reported by the name CAN with its hex value.
                Assert.False(avg.RunProductionTest(RamTestImage(line), 0x3C0, ref result));
                avg.Close();

                Assert.Equal((byte)'4', result);
                Assert.Equal("TEST FAILED : CAN(0x34), ID = 0x0123456789ABCDEF", progress[progress.Count - 1]);
            }
        }

        [Fact]
        public void EraseClearsTheUnit()
        {
            using (SerialLine line = new SerialLine("--part lpc2129 --flash-out {dir}/flash.bin"))
            {
                string hex = line.PathOf("app.hex");
                WriteHex(hex, null, true, At(0x200, Pattern(600, 5)));
                AVG500 avg = Opened(line, new AVG500());
                Assert.True(avg.Flash(hex, new FirmwareLoader.Avg()));
                Assert.Equal(Pattern(600, 5), Slice(File.ReadAllBytes(line.PathOf("flash.bin")), 0x200, 600));
                int completed = 0;
                // Subscribed only after Flash, so the count of one belongs to Erase alone.
                avg.OnComplete += (o, e) => completed++;

                Assert.True(avg.Erase());
                avg.Close();

                byte[] flash = File.ReadAllBytes(line.PathOf("flash.bin"));
                Assert.Equal(Blank(flash.Length), flash);
                Assert.Equal(1, completed);
            }
        }

        [Fact]
        public void EraseFailsWhenASectorStaysProgrammed()
        {
            using (SerialLine line = new SerialLine("--part lpc2129 --stuck-sector 5"))
            {
                // Sector 5 starts at 40960, the offset the failed blank check reports.
                string hex = line.PathOf("app.hex");
                WriteHex(hex, null, true, At(0xA000, Pattern(16, 5)));
                AVG500 avg = Opened(line, new AVG500());
                Assert.True(avg.Flash(hex, new FirmwareLoader.Avg()));

                // Flashing into the stuck sector still succeeds; only Erase fails.
                Assert.False(avg.Erase());
                avg.Close();
            }
        }

        [Fact]
        public void WrongPartStopsFlashEraseAndTest()
        {
            using (SerialLine line = new SerialLine("--part lpc2388"))
            {
                AVG500 avg = Opened(line, new AVG500());
                List<string> errors = new List<string>();
                avg.OnError += (o, e) => errors.Add(e.Error);
                string hex = RamTestImage(line);
                byte result = 0;

                // Each of the three operations must stop and raise exactly one error with the same
                // wrong-ID text when the part is lpc2388, giving three errors in all.
                Assert.False(avg.Flash(hex, new FirmwareLoader.Avg()));
                Assert.False(avg.Erase());
                Assert.False(avg.RunProductionTest(hex, 0x3C0, ref result));
                avg.Close();

                Assert.Equal(3, errors.Count);
                Assert.All(errors, e => Assert.Equal("Device detected has wrong Device ID !!!", e));
            }
        }

        [Theory]
        [InlineData(typeof(AVG500))]
        [InlineData(typeof(AVG600))]
        [InlineData(typeof(AVG650))]
        [InlineData(typeof(HandyCAN))]
        public void ApplicationReportsItsIdentity(Type driver)
        {
            using (SerialLine line = new SerialLine("--app AVG-540"))
            {
                AVG avg = (AVG)Activator.CreateInstance(driver);
                // There is no bootloader entry here because GetDeviceInfo talks to the application
                // set by --app. Every driver, HandyCAN included, must read the same name, unique
                // ID and firmware 1.2.3.4.
                Assert.True(avg.Open(line.HostEnd, avg.ProgrammingBaudRate));
                AVGDeviceInfo info;

                Assert.True(avg.GetDeviceInfo(out info));
                avg.Close();

                Assert.Equal("AVG-540", info.Description);
                Assert.Equal("0123456789ABCDEF", info.UniqueID);
                Assert.Equal("1.2.3.4", info.FirmwareVersion);
            }
        }

        [Fact]
        public void AutoBaudFindsTheApplication()
        {
            using (SerialLine line = new SerialLine("--app AVG-550"))
            {
                AVG500 avg = new AVG500();

                // The attention call comes first and then the auto-baud open; afterwards
                // AVGDeviceInfo holds the name the application gave.
                Assert.True(avg.OpenAutoBaudGetAttention(line.HostEnd));
                Assert.True(avg.OpenAutoBaud(line.HostEnd));
                avg.Close();

                Assert.Equal("AVG-550", avg.AVGDeviceInfo.Description);
            }
        }

        [Fact]
        public void UnitWithoutApplicationGivesNoIdentity()
        {
            using (SerialLine line = new SerialLine("--part lpc2129"))
            {
                AVG500 avg = new AVG500();
                Assert.True(avg.Open(line.HostEnd, avg.ProgrammingBaudRate));
                AVGDeviceInfo info;

                // With only a bootloader answering, GetDeviceInfo fails. FirmwareVersion then
                // takes the same "Not Programmed !!" text that Parse gives for a "Synchronized"
                // reply in DataTests.
                Assert.False(avg.GetDeviceInfo(out info));
                avg.Close();

                Assert.Equal("Not Programmed !!", info.FirmwareVersion);
            }
        }

        [Fact]
        public void ProductFlashesADatImageFromMemory()
        {
            using (SerialLine line = new SerialLine("--part lpc2129 --flash-out {dir}/flash.bin"))
            {
                byte[] image = Blank(2048);
                // The image is 2048 blank bytes with a pattern in its first 0x1F0 bytes and 300
                // bytes at 0x600; CreateAVG picks the driver from the product name.
                Array.Copy(Pattern(0x1F0, 10), image, 0x1F0);
                Array.Copy(Pattern(300, 11), 0, image, 0x600, 300);
                AVG avg = Opened(line, SupportedProducts.CreateAVG("AVG-540"));
                FirmwareLoader.Avg loader = new FirmwareLoader.Avg();
                loader.SerialNumber = 540;
                loader.Configuration = 3;

                Assert.True(avg.Flash(Dat(image, DatPassword), loader));
                avg.Close();

                byte[] flash = File.ReadAllBytes(line.PathOf("flash.bin"));
                // The 0x1F0 pattern bytes come through unchanged, and the words at 0x1F4 and 0x1F8
                // take the loader's SerialNumber 540 and Configuration 3. The word at 0x1FC gets a
                // fixed value although the image held blank bytes there, and the block at 0x600 is
                // copied as is.
                Assert.Equal(Slice(image, 0, 0x1F0), Slice(flash, 0, 0x1F0));
                Assert.Equal(540u, BitConverter.ToUInt32(flash, 0x1F4));
                Assert.Equal(3u, BitConverter.ToUInt32(flash, 0x1F8));
                Assert.Equal(0x87654321u, BitConverter.ToUInt32(flash, 0x1FC));
                Assert.Equal(Slice(image, 0x600, 300), Slice(flash, 0x600, 300));
            }
        }
    }
}
