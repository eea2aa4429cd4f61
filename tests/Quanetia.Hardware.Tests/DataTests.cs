/*
 * Unit checks for parsing a device's identity line, picking a driver by product name, and reading
 * and ordering AVGVersion values; none of them needs a serial line.
 */
using System;
using Quanetia.Hardware.Data;
using Quanetia.Hardware.Enums;
using Quanetia.Hardware.Programming;
using Xunit;

namespace Quanetia.Hardware.Tests
{
    public class DataTests
    {
        [Fact]
        public void DeviceInfoParsesEveryFieldOfAFullLine()
        {
            AVGDeviceInfo info = new AVGDeviceInfo("");
            // The line is comma separated: the product name comes first, then KEY=VALUE fields and
            // a bare protocol name such as LDVS.
            Assert.True(info.Parse("AVG-540, SN=1234, UID=00AB, FW=1.2.3.4, LDVS, NAME=App, HW=2, VBAT=12.1"));

            Assert.True(info.ValidData);
            Assert.Equal("AVG-540", info.Description);
            Assert.Equal("1234", info.SerialNumber);
            Assert.Equal("00AB", info.UniqueID);
            Assert.Equal("1.2.3.4", info.FirmwareVersion);
            Assert.Equal(ProtocolTypes.LDVS, info.ProtocolType);
            Assert.Equal("App", info.FirmwareName);
            Assert.Equal("2", info.HardwareRevision);
            Assert.Equal("12.1", info.VehicleVoltage);
        }

        [Fact]
        public void DeviceInfoKeepsDefaultsForWhatALineLacks()
        {
            AVGDeviceInfo info = new AVGDeviceInfo("");
            // XYZ is not a known protocol, so the STPv2 default stays. A UID of 0000 comes back as
            // N/A, as do the absent NAME and VBAT fields.
            Assert.True(info.Parse("TVG-660, SN=77, UID=0000, FW=2.0.0.1, XYZ"));

            Assert.Equal("N/A", info.UniqueID);
            Assert.Equal(ProtocolTypes.STPv2, info.ProtocolType);
            Assert.Equal("N/A", info.FirmwareName);
            Assert.Equal("N/A", info.VehicleVoltage);
        }

        [Fact]
        public void DeviceInfoRejectsBootloaderAndShortReplies()
        {
            AVGDeviceInfo info = new AVGDeviceInfo("");
            Assert.False(info.Parse("Synchronized"));
            Assert.Equal("Not Programmed !!", info.FirmwareVersion);

            // A reply that starts like an identity but lacks fields gives a different text and
            // leaves ValidData false.
            Assert.False(info.Parse("AVG-540, SN=1"));
            Assert.Equal("Bad identity info !!!", info.FirmwareVersion);
            Assert.False(info.ValidData);
        }

        [Theory]
        [InlineData("AVG-540", typeof(AVG500))]
        [InlineData("AVG-660", typeof(AVG600))]
        [InlineData("AVG-650", typeof(AVG650))]
        [InlineData("HandyCAN3", typeof(HandyCAN))]
        [InlineData("BIS", typeof(BIS))]
        [InlineData("unknown", typeof(AVG500))]
        public void EachProductGetsItsDriver(string name, Type expected)
        {
            // An unrecognised name falls back to AVG500, and AVG-660 maps to AVG600.
            Assert.Equal(expected, SupportedProducts.CreateAVG(name).GetType());
        }

        [Fact]
        public void VersionsParseInEachFormAndOrderFieldByField()
        {
            AVGVersion dotted = new AVGVersion("1.2.3.4");
            Assert.Equal(dotted, new AVGVersion("01020304"));
            Assert.Equal(dotted, new AVGVersion(0x01020304u));
            Assert.Equal("0.0.0.0", new AVGVersion("1.2.3").ToString());

            Assert.True(new AVGVersion("1.2.3.5") > dotted);
            Assert.True(new AVGVersion("1.3.0.0") > new AVGVersion("1.2.9.9"));
            Assert.True(new AVGVersion("2.0.0.0") > new AVGVersion("1.255.255.255"));
            Assert.True(new AVGVersion("1.2.4.0") >= dotted);
            Assert.True(dotted < new AVGVersion("0A000000"));
            // A string is not an AVGVersion, so CompareTo throws while Equals just returns false.
            Assert.Throws<ArgumentException>(() => dotted.CompareTo("1.2.3.4"));
            Assert.False(dotted == null);
            Assert.True(dotted != null);
            Assert.False(dotted.Equals("1.2.3.4"));
        }
    }
}
