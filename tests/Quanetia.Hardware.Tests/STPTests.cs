using FTD2XX_NET;
using Quanetia.Hardware.Protocols.STP;
using Quanetia.Hardware.Protocols.STP.Channel;
using Quanetia.Hardware.Protocols.STP.Data;
using Xunit;

namespace Quanetia.Hardware.Tests
{
    /// <summary>
    /// The STP gateway jobs through STPSession and STPDevice, over the stubs/FTD2XX_NET stand-in
    /// and the gateway it emulates.
    /// </summary>
    public class STPTests
    {
        [Fact]
        public void SessionConnectsReadsHardwareInfoAndDisconnects()
        {
            STPSession session = new STPSession();
            Assert.Equal(STPError.InvalidDevice, session.ConnectFirstDevice(STPDeviceType.RS232));

            Assert.Equal(STPError.OK, session.ConnectFirstDevice(STPDeviceType.USB));
            STPVersionInfo info = new STPVersionInfo();
            Assert.Equal(STPError.OK, session.GetHardwareInfo(ref info));
            Assert.Equal(STPError.OK, session.DisconnectDevice());

            Assert.Equal("1.2.3.4", info.FirmwareVersion);
            Assert.Equal("123456", info.HardwareSerialNumber);
            Assert.Equal("CAN-GW", info.FirmwareVariantName);
            Assert.Equal(STPError.InvalidDevice, session.GetHardwareInfo(ref info));
        }

        [Fact]
        public void CanMessageComesBackFromTheBus()
        {
            STPSession session = new STPSession();
            Assert.Equal(STPError.OK, session.ConnectFirstDevice(STPDeviceType.USB));
            try
            {
                CAN can = session.CreateCanConnection(0);
                Assert.Equal(STPError.OK, can.SetBaudrate(500000));
                Assert.Equal(STPError.OK, can.Activate());
                Assert.Equal(STPError.AlreadyConnected, can.Activate());

                can.Transmit(new CANMessage(0x18DAF110, 5, new byte[] { 1, 2, 3, 4, 5, 0, 0, 0 }, 0, true, 0, CANMessageType.TX));
                CANMessage received = can.WaitReceive(2000);

                Assert.Equal(0x18DAF110u, received.ID);
                Assert.True(received.Ext);
                Assert.Equal(5, received.DLC);
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, received.Data);
                Assert.Null(can.WaitReceive(300));

                Assert.Equal(STPError.OK, can.SetBaudrate(250000));
                can.Transmit(new CANMessage(0x123, 2, new byte[] { 9, 8, 0, 0, 0, 0, 0, 0 }, 0, false, 0, CANMessageType.TX));
                received = can.WaitReceive(2000);
                Assert.Equal(0x123u, received.ID);
                Assert.Equal(new byte[] { 9, 8 }, received.Data);
            }
            finally
            {
                session.DisconnectDevice();
            }
        }

        [Fact]
        public void RawChannelIsCreatedUsedAndDeleted()
        {
            FTDI ftdi = new FTDI();
            FTDI.FT_DEVICE_INFO_NODE[] list = new FTDI.FT_DEVICE_INFO_NODE[1];
            ftdi.GetDeviceList(list);
            STPDevice device = new STPDevice(STPDeviceType.USB);
            device.SerialNumber = list[0].SerialNumber;
            Assert.Equal(STPError.OK, device.Connect(ftdi));
            try
            {
                Assert.Equal(STPDeviceStatus.Online, device.GetDeviceStatus());
                STPComponentID id = (STPComponentID)3;
                Assert.Equal(STPError.OK, device.CreateChannel(id));
                STPChannel channel = device.Channels[(int)id];
                Assert.True(channel.Active);
                Assert.Equal(id, channel.ID);

                Assert.Equal(STPError.OK, device.SendStp(channel, new byte[] { 0x10, 0x20, 0x30 }));
                byte[] frame = null;
                Assert.Equal(STPError.OK, device.RecvStp(channel, 0, ref frame, 2000));
                Assert.Equal(new byte[] { 0x10, 0x20, 0x30 }, TestFiles.Slice(frame, 3, 3));

                uint first, second;
                Assert.Equal(STPError.OK, device.GetTime(out first));
                Assert.Equal(STPError.OK, device.GetTime(out second));
                Assert.True(second > first);

                Assert.Equal(STPError.OK, device.DeleteChannel(channel));
                Assert.False(channel.Active);
                Assert.Equal(STPError.NotConnected, Assert.Throws<STPException>(() => device.SendStp(channel, new byte[] { 1 })).Error);
            }
            finally
            {
                device.Close();
            }
            Assert.Equal(STPDeviceStatus.Offline, device.GetDeviceStatus());
        }

        [Fact]
        public void FrameLengthCountsTheChecksumAndTheChecksumClosesTheSum()
        {
            STPFrame frame = new STPFrame(new byte[] { 0x05, 0x07 }, STPVersion.Version2, false);
            frame.Channel = (STPComponentID)1;

            Assert.Equal(new byte[] { 0x02, 0x01, 0x03, 0x05, 0x07, 0xEE }, frame.RawData);
            Assert.Equal(6, frame.FrameSize);
            Assert.Equal(2, frame.DataSize);

            frame.Control = true;
            Assert.True(frame.IsManagement);
            Assert.Equal(0x82, frame.RawData[0]);
            Assert.Equal(0x6E, frame.RawData[5]);

            STPFrame version1 = new STPFrame(new byte[] { 0x05 }, STPVersion.Version1, true);
            Assert.False(version1.Control);
            Assert.Equal(new byte[] { 0x01, 0x00, 0x01, 0x05 }, version1.RawData);
        }

        [Fact]
        public void ManagementFieldsAreLittleEndianAfterTheHeader()
        {
            STPManagementFrameBuilder fb = new STPManagementFrameBuilder();
            fb.RequestID = STPManagementRequest.SET;
            fb.ChannelID = (STPComponentID)1;
            fb.ParameterID = 0x1234;
            fb.ParameterIndex = 0x01020304;
            fb.SetU32(0xA1B2C3D4);

            Assert.Equal(16, fb.DataLength);
            Assert.Equal(new byte[] { (byte)STPManagementRequest.SET, 0xCC, 0x01, (byte)STPManagementParameterType.UINT32, 0x34, 0x12, 0xCC, 0xCC, 0x04, 0x03, 0x02, 0x01, 0xD4, 0xC3, 0xB2, 0xA1 },
                TestFiles.Slice(fb.Data, 0, 16));
        }
    }
}
