/*
 * Exercises the STP gateway stack at three levels. STPSession and CAN cover connecting, hardware
 * info and CAN round trips, STPDevice and STPChannel cover raw channel frames, timing, restart and
 * late replies, and STPFrame and STPManagementFrameBuilder cover the exact bytes of a frame. The
 * FTDI class here lists a gateway that answers requests and sends CAN messages and channel data
 * back, so each send is checked against what returns. Every test that connects closes or
 * disconnects in a finally block, so the device's worker does not outlive the test.
 */
using System.Linq;
using System.Threading;
using FTD2XX_NET;
using Quanetia.Hardware.Protocols.STP;
using Quanetia.Hardware.Protocols.STP.Channel;
using Quanetia.Hardware.Protocols.STP.Data;
using Xunit;

namespace Quanetia.Hardware.Tests
{
    /// <summary>
    /// The STP gateway operations through STPSession and STPDevice, over the stubs/FTD2XX_NET stand-in
    /// and the gateway it emulates.
    /// </summary>
    public class STPTests
    {
        [Fact]
        public void SessionConnectsReadsHardwareInfoAndDisconnects()
        {
            STPSession session = new STPSession();
            // Only a USB gateway is listed, so asking for the first RS232 device fails with
            // InvalidDevice.
            Assert.Equal(STPError.InvalidDevice, session.ConnectFirstDevice(STPDeviceType.RS232));

            Assert.Equal(STPError.OK, session.ConnectFirstDevice(STPDeviceType.USB));
            STPVersionInfo info = new STPVersionInfo();
            Assert.Equal(STPError.OK, session.GetHardwareInfo(ref info));
            Assert.Equal(STPError.OK, session.DisconnectDevice());

            // The info filled in while connected keeps the gateway's values after the disconnect,
            // while a new request now fails with InvalidDevice.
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
                // A second Activate on an interface that is already active is refused with
                // AlreadyConnected.
                Assert.Equal(STPError.AlreadyConnected, can.Activate());

                // 0x18DAF110 is wider than 11 bits, hence the extended flag; DLC 5 means only the
                // first 5 of the 8 data bytes count, and received.Data holds just those 5.
                can.Transmit(new CANMessage(0x18DAF110, 5, new byte[] { 1, 2, 3, 4, 5, 0, 0, 0 }, 0, true, 0, CANMessageType.TX));
                CANMessage received = can.WaitReceive(2000);

                Assert.Equal(0x18DAF110u, received.ID);
                Assert.True(received.Ext);
                Assert.Equal(5, received.DLC);
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, received.Data);
                // Nothing else was sent, so a 300 ms wait returns null.
                Assert.Null(can.WaitReceive(300));
                CANMessage none = new CANMessage();
                // A wait of CAN_TIMEOUT runs on a thread that must finish within 5000 ms, which
                // shows that this wait also ends with null; the thread is a background thread, so
                // a stuck wait cannot keep the test run alive.
                Thread waiter = new Thread(() => none = can.WaitReceive(CAN.CAN_TIMEOUT));
                waiter.IsBackground = true;
                waiter.Start();
                Assert.True(waiter.Join(5000));
                Assert.Null(none);
                // Sixteen messages in one call are more than SendCanMessages takes, and the call
                // returns TooMuchData.
                Assert.Equal(STPError.TooMuchData, can.SendCanMessages(Enumerable.Repeat(new CANMessage(0x100, 1, new byte[8], 0, false, 0, CANMessageType.TX), 16).ToArray(), CAN.CAN_TIMEOUT));

                // Changing the rate while the interface is active is accepted, and traffic keeps
                // flowing at the new rate.
                Assert.Equal(STPError.OK, can.SetBaudrate(250000));
                can.Transmit(new CANMessage(0x123, 2, new byte[] { 9, 8, 0, 0, 0, 0, 0, 0 }, 0, false, 0, CANMessageType.TX));
                received = can.WaitReceive(2000);
                Assert.Equal(0x123u, received.ID);
                Assert.Equal(new byte[] { 9, 8 }, received.Data);

                // A message for the other interface arrives first; the wait goes on for this one.
                Thread sender = new Thread(() =>
                {
                    Thread.Sleep(200);
                    // The message for interface 1 comes at about 200 ms and 0x202 on interface 0
                    // at about 500 ms, both well inside the 2000 ms wait.
                    can.Transmit(new CANMessage(0x201, 1, new byte[8], 0, false, 1, CANMessageType.TX));
                    Thread.Sleep(300);
                    can.Transmit(new CANMessage(0x202, 1, new byte[8], 0, false, 0, CANMessageType.TX));
                });
                sender.Start();
                received = can.WaitReceive(2000);
                sender.Join();
                Assert.Equal(0x202u, received.ID);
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
            // GetDeviceList fills an array the caller sizes, and one slot holds the single gateway
            // the test uses.
            FTDI.FT_DEVICE_INFO_NODE[] list = new FTDI.FT_DEVICE_INFO_NODE[1];
            ftdi.GetDeviceList(list);
            STPDevice device = new STPDevice(STPDeviceType.USB);
            device.SerialNumber = list[0].SerialNumber;
            Assert.Equal(STPError.OK, device.Connect(ftdi));
            try
            {
                Assert.Equal(STPDeviceStatus.Online, device.GetDeviceStatus());
                // Component 3 is used as a raw channel number, and Channels is indexed by that
                // same number.
                STPComponentID id = (STPComponentID)3;
                Assert.Equal(STPError.OK, device.CreateChannel(id));
                STPChannel channel = device.Channels[(int)id];
                Assert.True(channel.Active);
                Assert.Equal(id, channel.ID);

                Assert.Equal(STPError.OK, device.SendStp(channel, new byte[] { 0x10, 0x20, 0x30 }));
                byte[] frame = null;
                // The frame comes back with its header, so the payload starts at offset 3, after
                // the same three header bytes that STPFrame writes before the data.
                Assert.Equal(STPError.OK, device.RecvStp(channel, 0, ref frame, 2000));
                Assert.Equal(new byte[] { 0x10, 0x20, 0x30 }, TestFiles.Slice(frame, 3, 3));

                Assert.Equal(STPError.OK, device.SendStp(channel, new byte[] { 0x40, 0x50 }));
                // The pause lets the echo arrive, so the RecvStp overload without a timeout finds
                // it already queued.
                Thread.Sleep(200);
                int length = 1;
                // length gives the caller's buffer size. One byte cannot hold the 3 header bytes
                // plus 2 data bytes, so BufferToSmall comes back, and the next call with 16 bytes
                // still receives that same frame.
                Assert.Equal(STPError.BufferToSmall, device.RecvStp(channel, ref length, ref frame));
                length = 16;
                frame = new byte[16];
                Assert.Equal(STPError.OK, device.RecvStp(channel, ref length, ref frame));
                Assert.Equal(new byte[] { 0x40, 0x50 }, TestFiles.Slice(frame, 3, 2));

                uint first, second;
                Assert.Equal(STPError.OK, device.GetTime(out first));
                Assert.Equal(STPError.OK, device.GetTime(out second));
                // The gateway's clock advances between two requests.
                Assert.True(second > first);

                // With the driver's receive notification gone, the worker's poll still reads.
                ftdi.SetEventNotification(FTDI.FT_EVENTS.FT_EVENT_RXCHAR, new EventWaitHandle(false, EventResetMode.ManualReset));
                Assert.Equal(STPError.OK, device.GetTime(out second));

                Assert.Equal(STPError.OK, device.DeleteChannel(channel));
                Assert.False(channel.Active);
                // After DeleteChannel, sending on the channel throws an STPException with
                // NotConnected instead of returning an error code.
                Assert.Equal(STPError.NotConnected, Assert.Throws<STPException>(() => device.SendStp(channel, new byte[] { 1 })).Error);
            }
            finally
            {
                device.Close();
            }
            // Close leaves the device offline.
            Assert.Equal(STPDeviceStatus.Offline, device.GetDeviceStatus());
        }

        [Fact]
        public void LateConfigurationReplyIsNeitherTheNextReplyNorCanData()
        {
            FTDI ftdi = new FTDI();
            STPDevice device = new STPDevice(STPDeviceType.USB);
            device.SerialNumber = FTDI.GatewaySerialNumber;
            Assert.Equal(STPError.OK, device.Connect(ftdi));
            try
            {
                // Builds the CAN interface 0 directly on the device, without a session.
                CAN can = new CAN(device, 0);
                // Without the driver's notification, replies are read on the worker's 10 ms poll,
                // so a request that waits no time at all misses its reply.
                ftdi.SetEventNotification(FTDI.FT_EVENTS.FT_EVENT_RXCHAR, new EventWaitHandle(false, EventResetMode.ManualReset));
                device.STPTimeout = 0;
                // With STPTimeout at 0 the request stops waiting before its reply comes and
                // reports InvalidSetting; the 200 ms pause lets that late 500000 reply arrive.
                Assert.Equal(STPError.InvalidSetting, can.SetBaudrate(500000));
                Thread.Sleep(200);
                device.STPTimeout = STPDevice.STP_TIMEOUT;
                Assert.Equal(STPError.OK, can.SetBaudrate(250000));
                // The reply read here is the one for 250000, so the late 500000 reply was not
                // taken as this request's answer.
                Assert.Equal(250000u, can.Channel.ReceiveFrame.GetU32());

                device.STPTimeout = 0;
                Assert.Equal(STPError.InvalidSetting, can.SetBaudrate(125000));
                Thread.Sleep(200);
                // The second late reply, the one for 125000, must not show up as a received CAN
                // message either.
                Assert.Null(can.WaitReceive(300));
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void Version1DeviceAnswersWithoutChecksums()
        {
            STPDevice device = new STPDevice(STPDeviceType.USB);
            // Version1 frames carry no checksum, as the frame test below shows, and the version
            // info still decodes from the gateway's answers.
            device.Version = STPVersion.Version1;
            device.SerialNumber = FTDI.GatewaySerialNumber;
            Assert.Equal(STPError.OK, device.Connect(new FTDI()));
            try
            {
                STPVersionInfo info = new STPVersionInfo();
                Assert.Equal(STPError.OK, device.GetVersionInfo(ref info));
                Assert.Equal("1.2.3.4", info.FirmwareVersion);
                Assert.Equal("CAN-GW", info.FirmwareVariantName);
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void RestartReopensByLocationAndCreatesTheChannelAgain()
        {
            STPDevice device = new STPDevice(STPDeviceType.USB);
            // A serial number made of AVG and the gateway's location selects the device by its
            // location instead of its serial number.
            device.SerialNumber = "AVG " + FTDI.GatewayLocation;
            Assert.Equal(STPError.OK, device.Connect(new FTDI()));
            try
            {
                STPComponentID id = (STPComponentID)3;
                Assert.Equal(STPError.OK, device.CreateChannel(id));

                // RestartThread reopens the device, and, as the checks below show, brings back the
                // channel created earlier with the same ID and working.
                device.RestartThread();

                Assert.Equal(STPDeviceStatus.Online, device.GetDeviceStatus());
                STPChannel channel = device.Channels[(int)id];
                Assert.Equal(id, channel.ID);
                Assert.Equal(STPError.OK, device.SendStp(channel, new byte[] { 0x42 }));
                byte[] frame = null;
                Assert.Equal(STPError.OK, device.RecvStp(channel, 0, ref frame, 2000));
                Assert.Equal(0x42, frame[3]);
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void FrameLengthCountsTheChecksumAndTheChecksumClosesTheSum()
        {
            // Version2 frame on channel 1 with data 05 07: byte 1 is the channel and byte 2 is the
            // length 3, two data bytes plus the checksum. The last byte makes the sum 0 mod 256:
            // 02+01+03+05+07 = 0x12 and 0x100 - 0x12 = 0xEE.
            STPFrame frame = new STPFrame(new byte[] { 0x05, 0x07 }, STPVersion.Version2, false);
            frame.Channel = (STPComponentID)1;

            Assert.Equal(new byte[] { 0x02, 0x01, 0x03, 0x05, 0x07, 0xEE }, frame.RawData);
            Assert.Equal(6, frame.FrameSize);
            Assert.Equal(2, frame.DataSize);

            // Control sets the top bit of byte 0 (0x02 becomes 0x82), and the checksum drops by
            // the same 0x80, to 0x6E.
            frame.Control = true;
            Assert.True(frame.IsManagement);
            Assert.Equal(0x82, frame.RawData[0]);
            Assert.Equal(0x6E, frame.RawData[5]);

            // Here 02+01+03+FF+01 = 0x106 overflows a byte, and the checksum 0xFA still brings the
            // total, 0x200, to 0 mod 256.
            STPFrame large = new STPFrame(new byte[] { 0xFF, 0x01 }, STPVersion.Version2, false);
            large.Channel = (STPComponentID)1;
            Assert.Equal(0, large.RawData.Sum(b => b) % 256);

            // A Version1 frame has no checksum byte, so its length byte 01 counts the data alone.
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
            // The 16 bytes are laid out as the request byte, 0xCC, the channel, the parameter type
            // that SetU32 chose, the parameter ID little-endian, two 0xCC bytes, the index
            // little-endian and then the 4-byte value.
            Assert.Equal(new byte[] { (byte)STPManagementRequest.SET, 0xCC, 0x01, (byte)STPManagementParameterType.UINT32, 0x34, 0x12, 0xCC, 0xCC, 0x04, 0x03, 0x02, 0x01, 0xD4, 0xC3, 0xB2, 0xA1 },
                TestFiles.Slice(fb.Data, 0, 16));

            // Each getter reads the value back from where its setter put it.
            Assert.Equal(0xA1B2C3D4u, fb.GetU32());
            fb.SetU16(0x1234);
            Assert.Equal(0x1234, fb.GetU16());
            fb.SetU8(0x56);
            Assert.Equal(0x56, fb.GetU8());
            fb.SetBool(true);
            Assert.True(fb.GetBool());
        }
    }
}
