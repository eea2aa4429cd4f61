// STAND-IN for FTDI's managed D2XX wrapper (FTD2XX_NET.dll), which no registry here serves.
// Only the members STPSession and STPDevice call are present. It reports one attached USB
// device, a "Quanetia Vehicle Gateway", and emulates that gateway in-process: bytes written are
// parsed as STP frames and the gateway's replies are queued for GetRxBytesAvailable and Read.
// See the README.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_OTHER_ERROR = 17
        }

        public class FT_EVENTS
        {
            public const uint FT_EVENT_RXCHAR = 0x00000001;
        }

        public class FT_DEVICE_INFO_NODE
        {
            public uint LocId;
            public string SerialNumber;
            public string Description;
        }

        /// <summary>
        /// The one attached device.
        /// </summary>
        public const string GatewayDescription = "Quanetia Vehicle Gateway";
        public const string GatewaySerialNumber = "QVG10001";
        public const uint GatewayLocation = 0x1011;

        /// <summary>
        /// What the gateway reports about itself: firmware 1.2.3.4, serial 00123456 (BCD), its
        /// variant name.
        /// </summary>
        private static readonly byte[] firmwareVersion = new byte[] { 0, 1, 0, 2, 0, 3, 0, 4 };
        private static readonly byte[] serialNumberBCD = new byte[] { 0x00, 0x12, 0x34, 0x56 };
        private const string variantName = "CAN-GW";

        private bool open = false;
        private readonly object sync = new object();
        private readonly List<byte> written = new List<byte>();
        private readonly Queue<byte> replies = new Queue<byte>();
        private EventWaitHandle rxEvent = null;
        private readonly Stopwatch clock = Stopwatch.StartNew();

        public bool IsHardwareDriverLoaded
        {
            // Always true in this stub, where the real wrapper reports whether the D2XX driver
            // library was loaded.
            get { return true; }
        }

        public string LastError
        {
            get { return ""; }
        }

        public bool IsOpen
        {
            get { return open; }
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            // Always one device in this stub, where the real call counts the devices actually
            // attached.
            devcount = 1;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            if (devicelist.Length < 1)
            {
                return FT_STATUS.FT_OTHER_ERROR;
            }
            devicelist[0] = new FT_DEVICE_INFO_NODE();
            devicelist[0].LocId = GatewayLocation;
            devicelist[0].SerialNumber = GatewaySerialNumber;
            devicelist[0].Description = GatewayDescription;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// The gateway is a plain USB device: it has no virtual COM port.
        /// </summary>
        public FT_STATUS GetCOMPort(out string comportname)
        {
            comportname = "";
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            return Open(serialnumber == GatewaySerialNumber);
        }

        public FT_STATUS OpenByLocation(uint location)
        {
            return Open(location == GatewayLocation);
        }

        private FT_STATUS Open(bool found)
        {
            if (!found)
            {
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
            lock (sync)
            {
                written.Clear();
                replies.Clear();
                open = true;
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            lock (sync)
            {
                open = false;
                rxEvent = null;
            }
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// This and the setters below ignore their arguments and only report whether the device is
        /// open; the real wrapper applies each one to the device.
        /// </summary>
        public FT_STATUS ResetDevice()
        {
            return Status();
        }

        public FT_STATUS SetLatency(byte latency)
        {
            return Status();
        }

        public FT_STATUS SetUSBParameters(uint inTransferSize, uint outTransferSize)
        {
            return Status();
        }

        public FT_STATUS SetBaudRate(uint baudrate)
        {
            return Status();
        }

        public FT_STATUS SetDataCharacteristics(byte datalength, byte stopbits, byte parity)
        {
            return Status();
        }

        public FT_STATUS SetEventNotification(uint eventmask, EventWaitHandle eventhandle)
        {
            // The stub ignores the mask, keeps the handle even while closed and sets it only from
            // Write when replies are waiting; the real driver signals it when an event in the mask
            // occurs.
            rxEvent = eventhandle;
            return Status();
        }

        private FT_STATUS Status()
        {
            return open ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS GetRxBytesAvailable(ref uint rxqueue)
        {
            lock (sync)
            {
                rxqueue = (uint)replies.Count;
            }
            return Status();
        }

        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            lock (sync)
            {
                numBytesRead = 0;
                while (numBytesRead < numBytesToRead && replies.Count > 0)
                {
                    // Returns at once with whatever is queued, possibly fewer bytes than asked,
                    // where the real Read waits for the requested bytes until its read timeout.
                    dataBuffer[numBytesRead++] = replies.Dequeue();
                }
            }
            return Status();
        }

        /// <summary>
        /// Hands the bytes to the gateway, which answers each whole frame at once.
        /// </summary>
        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            if (!open)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            lock (sync)
            {
                for (int i = 0; i < numBytesToWrite; i++)
                {
                    written.Add(dataBuffer[i]);
                }
                numBytesWritten = (uint)numBytesToWrite;
                // Replies are queued before Write returns, so GetRxBytesAvailable sees them at
                // once; with the real wrapper they arrive later from the hardware.
                ParseFrames();
            }
            EventWaitHandle handle = rxEvent;
            if (handle != null && replies.Count > 0)
            {
                handle.Set();
            }
            return FT_STATUS.FT_OK;
        }

        #region Gateway emulation

        /// <summary>
        /// Frames are version byte (0x80 marks control), channel, length, payload and, for
        /// version 2, a checksum the length counts. A byte that starts no valid frame is skipped.
        /// </summary>
        private void ParseFrames()
        {
            while (written.Count >= 3)
            {
                int version = written[0] & 0x7F;
                if (version != 1 && version != 2)
                {
                    written.RemoveAt(0);
                    continue;
                }
                int total = 3 + written[2];
                if (written.Count < total)
                {
                    return;
                }
                byte[] frame = written.GetRange(0, total).ToArray();
                int payloadLength = written[2];
                if (version == 2)
                {
                    payloadLength--;
                    if (payloadLength < 0 || Checksum(frame, total - 1) != frame[total - 1])
                    {
                        written.RemoveAt(0);
                        continue;
                    }
                }
                written.RemoveRange(0, total);
                byte[] payload = new byte[payloadLength];
                Array.Copy(frame, 3, payload, 0, payloadLength);
                Answer(version, (frame[0] & 0x80) != 0, frame[1], payload);
            }
        }

        private void Answer(int version, bool control, byte channel, byte[] payload)
        {
            if (control)
            {
                // Configuration request: the same management bytes come back, status (offset 1) 0.
                byte[] reply = (byte[])payload.Clone();
                if (reply.Length > 1)
                {
                    reply[1] = 0;
                }
                Queue(version, true, channel, reply);
            }
            else if (channel == 0)
            {
                AnswerManagement(version, payload);
            }
            else if (channel == 1 && payload.Length > 0 && payload[0] == 15)
            {
                // CAN send: the bus loops every 16-byte message back as a received frame of ID,
                // data, channel and DLC.
                for (int offset = 1; offset + 16 <= payload.Length; offset += 16)
                {
                    byte[] received = new byte[14];
                    Array.Copy(payload, offset, received, 0, 14);
                    Queue(version, false, channel, received);
                }
            }
            else
            {
                Queue(version, false, channel, payload);
            }
        }

        private void AnswerManagement(int version, byte[] request)
        {
            if (request.Length < 2)
            {
                return;
            }
            switch (request[0])
            {
                case 3:
                case 4:
                    // Channel connect or delete: success (1) and the channel.
                    Queue(version, false, 0, new byte[] { 1, request[1] });
                    break;
                case 5:
                    switch (request[1])
                    {
                        case 0:
                            Queue(version, false, 0, firmwareVersion);
                            break;
                        case 1:
                            Queue(version, false, 0, System.Text.Encoding.ASCII.GetBytes(variantName));
                            break;
                        case 2:
                            Queue(version, false, 0, serialNumberBCD);
                            break;
                        case 7:
                            uint micros = (uint)(clock.ElapsedTicks * 1000000 / Stopwatch.Frequency);
                            Queue(version, false, 0, BitConverter.GetBytes(micros));
                            break;
                    }
                    break;
            }
        }

        private void Queue(int version, bool control, byte channel, byte[] payload)
        {
            int checksumLength = (version == 2) ? 1 : 0;
            byte[] frame = new byte[3 + payload.Length + checksumLength];
            frame[0] = (byte)(version | ((control && version == 2) ? 0x80 : 0));
            frame[1] = channel;
            frame[2] = (byte)(payload.Length + checksumLength);
            Array.Copy(payload, 0, frame, 3, payload.Length);
            if (checksumLength == 1)
            {
                frame[frame.Length - 1] = Checksum(frame, frame.Length - 1);
            }
            foreach (byte b in frame)
            {
                replies.Enqueue(b);
            }
        }

        /// <summary>
        /// Sum of the bytes modulo 256, negated in eight bits.
        /// </summary>
        private static byte Checksum(byte[] frame, int count)
        {
            int sum = 0;
            for (int i = 0; i < count; i++)
            {
                sum = (sum + frame[i]) % 256;
            }
            return (byte)((~sum + 1) & 0xFF);
        }

        #endregion
    }
}
