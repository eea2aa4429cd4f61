/*
 * Checks the USB path of the programmer. USBPort enumerates the one adapter the driver reports,
 * and AVG650 opens that adapter by its serial number to flash a hex image or to report the unit's
 * identity. Each test sets the variable to its own line's host end before it creates any USBPort
 * or AVG650.
 */
using System;
using System.IO;
using Quanetia.Hardware.Data;
using Quanetia.Hardware.Programming;
using Quanetia.IO.Ports;
using Xunit;
using static Quanetia.Hardware.Tests.TestFiles;

namespace Quanetia.Hardware.Tests
{
    /// <summary>
    /// A unit opened by its USB identifier: USBPort through the stubs/ftd2xx driver stand-in,
    /// which bridges the adapter to a pty pair where stubs/HandyCAN3Device answers. The driver
    /// finds the line through FTD2XX_DEVICE, so these tests share one class and run in turn.
    /// </summary>
    public class USBTests
    {
        [Fact]
        public void UnitOpenedByUsbIdentifierFlashes()
        {
            using (SerialLine line = new SerialLine("--part lpc2129 --flash-out {dir}/flash.bin"))
            {
                Environment.SetEnvironmentVariable("FTD2XX_DEVICE", line.HostEnd);
                USBPort usb = new USBPort();
                Assert.Equal(1, usb.GetDeviceCount());
                Assert.Equal(new[] { "FT232R USB UART" }, usb.GetNames());
                // The first serial number that USBPort reports is the identifier that AVG650.Open
                // takes.
                string identifier = usb.GetSerialNumbers()[0];
                string hex = line.PathOf("app.hex");
                byte[] code = Pattern(900, 12);
                WriteHex(hex, null, true, At(0, Pattern(0x100, 13)), At(0x4000, code));

                AVG650 avg = new AVG650();
                Assert.True(avg.Open(identifier));
                Assert.True(avg.EnterBootloader());
                Assert.True(avg.Flash(hex, new FirmwareLoader.Avg()));
                avg.Close();

                // Opening by identifier leaves a nonzero USBID.
                Assert.NotEqual(0ul, avg.USBID);
                // FactoryResetEEPROM is refused on this adapter with an exception.
                Assert.Throws<Exception>(() => usb.FactoryResetEEPROM());
                byte[] flash = File.ReadAllBytes(line.PathOf("flash.bin"));
                // As in the HandyCAN3 flash, the word at 0x1FC comes from Flash, since the hex
                // supplies only 0x100 bytes at 0 and the code at 0x4000.
                Assert.Equal(0x87654321u, BitConverter.ToUInt32(flash, 0x1FC));
                Assert.Equal(code, Slice(flash, 0x4000, 900));
            }
        }

        [Fact]
        public void UnitOpenedByUsbIdentifierReportsItsIdentity()
        {
            // The device process is started with --app AVG-650, and the test expects that name
            // back as info.Description.
            using (SerialLine line = new SerialLine("--app AVG-650"))
            {
                Environment.SetEnvironmentVariable("FTD2XX_DEVICE", line.HostEnd);
                AVG650 avg = new AVG650();
                Assert.True(avg.Open(new USBPort().GetSerialNumbers()[0]));
                AVGDeviceInfo info;

                Assert.True(avg.GetDeviceInfo(out info));
                avg.Close();

                Assert.Equal("AVG-650", info.Description);
            }
        }
    }
}
