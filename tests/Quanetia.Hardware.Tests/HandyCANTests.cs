/*
 * Drives the HandyCAN3 flash and XModem paths end to end against a device process on the far end
 * of a SerialLine pty pair, then checks what that process wrote to files in the line's folder.
 * Each test opens the port and steps the unit into its bootloader or menu. It then runs the
 * operation while collecting progress, completion or error events, and reads the device's output
 * inside the using block, because disposing the line deletes its folder.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using Quanetia.Hardware.Data;
using Quanetia.Hardware.Programming;
using Quanetia.Hardware.Protocols;
using Xunit;
using static Quanetia.Hardware.Tests.TestFiles;

namespace Quanetia.Hardware.Tests
{
    /// <summary>
    /// The HandyCAN3 window's operations, driven as frmMain drives them, over a pty pair to the
    /// stubs/HandyCAN3Device stand-in.
    /// </summary>
    public class HandyCANTests
    {
        [Fact]
        public void FlashWritesTheHexWithSerialConfigurationAndCodeProtect()
        {
            // --flash-out makes the device process write the flash it was programmed with to
            // flash.bin in the line's folder.
            using (SerialLine line = new SerialLine("--flash-out {dir}/flash.bin"))
            {
                string hex = line.PathOf("app.hex");
                byte[] vectors = Pattern(0x1F0, 1);
                byte[] code = Pattern(700, 2);
                // There are 0x1F0 vector bytes at address 0 and 700 code bytes at 0x2000, with no
                // start address and with an end record, as the decoder tests show for these two
                // arguments.
                WriteHex(hex, null, true, At(0, vectors), At(0x2000, code));

                HandyCAN hc3 = new HandyCAN();
                List<int> progress = new List<int>();
                int completed = 0;
                hc3.OnProgress += (o, e) => progress.Add(e.Percentage);
                hc3.OnComplete += (o, e) => completed++;

                Assert.True(hc3.Open(line.HostEnd, hc3.ProgrammingBaudRate));
                Assert.True(hc3.EnterBootloader());
                hc3.HardwareReset();
                FirmwareLoader.HandyCAN3 fw = new FirmwareLoader.HandyCAN3();
                fw.SerialNumber = 0x11223344;
                fw.Configuration = 0x55667788;
                Assert.True(hc3.Flash(hex, fw));
                hc3.Close();

                byte[] flash = File.ReadAllBytes(line.PathOf("flash.bin"));
                Assert.Equal(vectors, Slice(flash, 0, 0x1F0));
                // Flash places fw.SerialNumber at 0x1F4 and fw.Configuration at 0x1F8, just past
                // the 0x1F0 vector bytes, and BitConverter reads them back in host byte order.
                Assert.Equal(0x11223344u, System.BitConverter.ToUInt32(flash, 0x1F4));
                Assert.Equal(0x55667788u, System.BitConverter.ToUInt32(flash, 0x1F8));
                // The word at 0x1FC comes from Flash itself, since neither the hex nor fw supplies
                // it.
                Assert.Equal(0x87654321u, System.BitConverter.ToUInt32(flash, 0x1FC));
                Assert.Equal(code, Slice(flash, 0x2000, 700));
                // The byte right after the 700 code bytes stays 0xFF, so nothing past the end of
                // the image is programmed there.
                Assert.Equal(0xFF, flash[0x2000 + 700]);
                Assert.Equal(100, progress[progress.Count - 1]);
                Assert.Equal(1, completed);
            }
        }

        [Fact]
        public void FlashFailsWhenTheUnitNeverAnswers()
        {
            // With null options no device process starts, so nothing answers on the device end.
            using (SerialLine line = new SerialLine(null))
            {
                string hex = line.PathOf("app.hex");
                WriteHex(hex, null, true, At(0, Pattern(64, 3)));
                HandyCAN hc3 = new HandyCAN();
                List<string> errors = new List<string>();
                hc3.OnError += (o, e) => errors.Add(e.Error);

                Assert.True(hc3.Open(line.HostEnd, hc3.ProgrammingBaudRate));
                Assert.True(hc3.EnterBootloader());
                Assert.False(hc3.Flash(hex, new FirmwareLoader.HandyCAN3()));
                hc3.Close();

                // Exactly one error is raised, and it carries the connection failure text.
                Assert.Equal(new[] { "Connect failed with error : NotConnected" }, errors);
            }
        }

        [Theory]
        [InlineData("")]
        [InlineData("--crc")]
        public void XModemDeliversTheWholeFileAndResendsARefusedBlock(string mode)
        {
            // --nak-block 3 makes the device refuse block 3, so the sender must resend it, and the
            // two cases run the transfer without and with the device's --crc option.
            using (SerialLine line = new SerialLine("--nak-block 3 --xmodem-out {dir}/received.bin " + mode))
            {
                byte[] file = Pattern(1300, 4);
                SerialPort serial = new SerialPort(line.HostEnd, 57600);
                serial.ReadTimeout = 1000;
                serial.Open();
                try
                {
                    // The test waits for the menu text, then sends 2 and waits for Send File Now,
                    // so XModem starts only after the device has asked for the file.
                    serial.Write("\r\n");
                    ReadUntil(serial, "EEPROM Utilities");
                    serial.Write("2");
                    ReadUntil(serial, "Send File Now");

                    serial.ReadTimeout = 500;
                    XModem xm = new XModem(serial);
                    List<int> progress = new List<int>();
                    xm.OnProgress += (o, e) => progress.Add(e.Percentage);
                    Assert.True(xm.Transmit(file, file.Length));

                    Assert.Equal(100, progress[progress.Count - 1]);
                    // 1300 bytes fill ceil(1300 / 128) = 11 blocks, and the count expects one
                    // report per block, so resending the refused block 3 must not add one.
                    Assert.Equal(11, progress.Count);
                }
                finally
                {
                    serial.Close();
                }
                // This gives the device process time to finish writing received.bin after the port
                // closes.
                System.Threading.Thread.Sleep(500);
                byte[] received = File.ReadAllBytes(line.PathOf("received.bin"));
                // All 11 blocks arrive whole, 11 * 128 = 1408 bytes, and the last 108 of them lie
                // past the file, with the final byte being 0x1A.
                Assert.Equal(11 * 128, received.Length);
                Assert.Equal(file, Slice(received, 0, file.Length));
                Assert.Equal(0x1A, received[received.Length - 1]);
            }
        }

        /// <summary>
        /// Reads whole lines until one contains marker; ReadLine throws TimeoutException when no
        /// line comes within ReadTimeout, which fails the test instead of hanging it.
        /// </summary>
        private static void ReadUntil(SerialPort serial, string marker)
        {
            while (!serial.ReadLine().Contains(marker))
            {
            }
        }
    }
}
