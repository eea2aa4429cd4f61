using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

using FTD2XX_NET;

namespace Quanetia.Hardware.Protocols.STP
{
    public class STPDevice
    {
        public const int DEFAULT_BUFFER = 1024;
        public const int CHAN_CREATE_TIMEOUT = 2000;
        public const int STP_TIMEOUT = 2000;
        public const int MAXSERIAL = 256;
        public const int MAXMGMTCHANS = 32;

        public int ChannelCreateTimeout = CHAN_CREATE_TIMEOUT; 
        public const int DEFAULT_STRING = 256;
        public const int MAX_CAN_BUS = 8;
        public const STPComponentID MAX_CHANNEL_COUNT = STPComponentID.MaxComponentID;
        public const uint DEFAULT_USB_BAUD = 937500;
        public const int MAX_EVENT = 5;
        public const int EVENT_RX_DATA = 0;
        public const int EVENT_TX_DATA = 1;
        public const int EVENT_QUIT = 2;
        public const int EVENT_RX_RS232_DATA = 3;
        public const int EVENT_RX_GATEWAY_DATA = 4;
        public const int MANAGEMENT_CHANNEL_ID = 0;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private uint _connectionCount = 0;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private STPDeviceStatus m_deviceStatus = STPDeviceStatus.Unknown;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private FTDI m_FTDI = null;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private EventWaitHandle hRecDataEvent = null;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private EventWaitHandle hSendDataEvent = null;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private EventWaitHandle hQuitEvent = null;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private EventWaitHandle m_ManagementChannelEvent = null;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private EventWaitHandle hManReqEvent = null;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private EventWaitHandle hStatusEvent = null;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Thread m_WorkerThread = null;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private STPChannel[] m_Channels;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private STPManagementChannelHolder[] m_ManChannels = null;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool m_bThreadRunning = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private uint m_LastHeartBeatTime = 0;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private uint m_HeartBeatRetryCount = 0;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private uint m_HeartBeatInterval = 0;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool bRestarting = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private uint m_HeartBeatSent = 0;
        protected bool m_bQuitWorkerThread = false;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int m_Tag = 0;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _deviceConnectString = "";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _serialNumber = "";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _stptimeout = STP_TIMEOUT;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private STPVersion m_Version = STPVersion.Version2;

        public byte MainManagementChannelNumber;

        public string m_SerialNumber = "";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private STPDeviceType m_deviceType = STPDeviceType.None;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private uint m_usbBaud = DEFAULT_USB_BAUD;

        public object ManagementCriticalSection = new object();
        public object ManagementCriticalList = new object();
        public object DataCriticalList = new object();

        public STPCANStatus[] CanStatus = new STPCANStatus[MAX_CAN_BUS];
        
        /// <summary>
        /// STPDevice construtor, use this to create a new STPDevice
        /// </summary>
        /// <param name="deviceType">Type of STP device</param>
        public STPDevice(STPDeviceType deviceType)
        {
            m_usbBaud = DEFAULT_USB_BAUD;
            m_deviceType = deviceType;
            m_deviceStatus = STPDeviceStatus.Unknown;
            m_FTDI = null;
            hRecDataEvent = null;
            hSendDataEvent = null;
            hStatusEvent = null;
            hQuitEvent = null;
            m_bThreadRunning = false;
            // Every slot up to MaxComponentID gets a channel object. The loops in RestartThread
            // and Close depend on no slot being null, and slot 0 serves as the management channel.
            m_Channels = new STPChannel[(int)STPComponentID.MaxComponentID];
            m_ManChannels = new STPManagementChannelHolder[(int)STPComponentID.MaxComponentID];
            for (int i=0; i < (int)STPComponentID.MaxComponentID; i++)
            {
                m_Channels[i] = new STPChannel(this, i, true);
                m_ManChannels[i] = new STPManagementChannelHolder();
            }

            // All handles are manual-reset. Each waiter must Reset them itself, which is why the
            // management request code resets before sending.
            ManagementChannelEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            hManReqEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            hRecDataEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            hSendDataEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            hQuitEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

            m_LastHeartBeatTime = 0;
            m_HeartBeatRetryCount = 0;
            bRestarting = false;
            m_HeartBeatSent = 0;
            m_Version = STPVersion.Version2;
            m_Tag = 0;
        }
        
        /// <summary>
        /// STPDevice Destructor
        /// </summary>
        ~STPDevice()
        {
            // Thread.Abort is used here from a finalizer, followed by Join.
            if (m_WorkerThread != null)
            {
                m_WorkerThread.Abort();
                m_WorkerThread.Join();
                m_WorkerThread = null;
            }
            
            if (ManagementChannelEvent != null)
            {
                ManagementChannelEvent.Close();
                ManagementChannelEvent = null;
            }

            if (hManReqEvent != null)
            {
                hManReqEvent.Close();
                hManReqEvent = null;
            }

            // These three handles are closed without a null check. They are created in the
            // constructor.
            hRecDataEvent.Close();
            hSendDataEvent.Close();
            hQuitEvent.Close();
        }

        private STPDeviceEventHandler m_CommErrorHandler;
        /// <summary>
        /// delegate void for firing STP device error events
        /// </summary>
        public event STPDeviceEventHandler OnCommError
        {
            // The synchronized accessors lock the instance while a handler is added or removed.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                m_CommErrorHandler += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                m_CommErrorHandler -= value;
            }
        }

        /// <summary>
        /// Internal method for firing device error events to clients
        /// </summary>
        protected void CommError()
        {
            // CommError runs on the worker thread, so handlers must not block on or join that
            // thread.
            if (m_CommErrorHandler != null)
            {
                m_CommErrorHandler(this, new STPDeviceEventArgs());
            }
        }
        /// <summary>
        /// EventWaitHandler for management channel notifications
        /// </summary>
        public EventWaitHandle ManagementChannelEvent
        {
            get
            {
                return m_ManagementChannelEvent;
            }
            set
            {
                m_ManagementChannelEvent = value;
            }
        }
        /// <summary>
        /// User defined integer to store application specific information in
        /// </summary>
        public int Tag
        {
            get
            {
                return m_Tag;
            }
            set
            {
                m_Tag = value;
            }
        }

        /// <summary>
        /// Set/Get the baud rate for USB connected devices
        /// </summary>
        public uint USBBaud
        {
            get { return m_usbBaud; }
            set { m_usbBaud = value; }
        }

        /// <summary>
        /// Returns the STPDevice channel array, use to access STP device channel information
        /// </summary>
        public STPChannel[] Channels
        {
            get
            {
                return m_Channels;
            }
        }

        /// <summary>
        /// Get/Set the STP Device type (USB, RS232, etc.)
        /// </summary>
        public STPDeviceType DeviceType
        {
            get { return m_deviceType; }
            set { m_deviceType = value;  }
        }

        /// <summary>
        /// Get/Set the STP timeout value (use with care, can dramatically affect STPDevice behavior if not done correctly)
        /// </summary>
        public int STPTimeout
        {
            get { return _stptimeout; }
            set { _stptimeout = value;  }
        }

        /// <summary>
        /// Get/Set the STPDevice connection string.
        /// </summary>
        /// <remarks>
        /// The connection string will either be a COM port name (RS232), or FTDI serial number (USB), or a TCP address (Ethernet based devices) depending on the STPDevice type.
        /// </remarks>
        public string ConnectionString
        {
            get { return _deviceConnectString; }
            set { _deviceConnectString = value; }
        }

        /// <summary>
        /// Get/Set the STP device serial number (for devices with serial numbers)
        /// </summary>
        public string SerialNumber
        {
            get { return _serialNumber; }
            set { _serialNumber = value; }
        }

        /// <summary>
        /// For STP devices that support multiple connections this will tell the user of this object
        /// that then need to call "Close", the default implementation is to only turn off device communications when this reaches a value of zero.
        /// </summary>
        public uint ConnectionCount
        {
            get { return _connectionCount; }
            set { _connectionCount = value; }
        }

        /// <summary>
        /// Get/Set the STP version for this STP device.  FMU are version 2 devices (2008+), APSP/HPS are older devices
        /// </summary>
        public STPVersion Version
        {
            get { return m_Version; }
            set { m_Version = value; }
        }

        /// <summary>
        /// The FTDI object has to be supplied here before Open is called. Open uses m_FTDI without
        /// creating one.
        /// </summary>
        public STPError Connect(FTDI ftdi)
        {
            m_FTDI = ftdi;
            return Open(this.DeviceType, SerialNumber);
        }

        /// <summary>
        /// Send STP Frame to channel, can be a Management Channel
        /// </summary>
        /// <param name="channel">STP Channel object</param>
        /// <param name="frame">STP Frame object to send</param>
        /// <param name="control">Boolean value to set if this is a control channel</param>
        public STPError Send(STPChannel channel, STPFrame frame, bool control)
        {
            STPError error = STPError.OK;

            if (m_deviceStatus != STPDeviceStatus.Online)
            {
                return STPError.NotConnected;
            }
            if (channel == null)
            {
                return STPError.InvalidChannel;
            }

            // This overwrites the Control flag and the channel of the frame passed in, so the
            // caller's frame is changed.
            frame.Control = control;
            frame.Channel = channel.ID;
            error = channel.AddToTxQueue(frame);
            // A queue failure throws STPException, not an error return. Callers must handle both.
            if (error != STPError.OK)
            {
                throw new STPException(error);
            }
            // The worker thread sends frames only after this event is set, so a frame that is
            // queued but never signalled waits until another sender signals.
            hSendDataEvent.Set();
            return STPError.OK;
        }

        /// <summary>
        /// Internal method for sending raw STP connection data
        /// </summary>
        /// <param name="data">Array of byte of data to send</param>
        /// <param name="datalen">Length of the array to send</param>
        /// <returns>STPError return value indicating results of operation (OK == sucesss)</returns>
        private STPError SendRawData(byte[] data, byte datalen)
        {
            uint bytesreceived;
            FTDI.FT_STATUS ftstatus;

            switch (m_deviceType)
            {
                case STPDeviceType.USB:
                    if (m_FTDI.IsOpen == false)
                    {
                        return STPError.NotConnected;
                    }
                    bytesreceived = 0;
                    // The length is a byte, so one write carries at most 255 bytes.
                    ftstatus = m_FTDI.Write(data, datalen, ref bytesreceived);
                    if (ftstatus == FTDI.FT_STATUS.FT_OK)
                    {
                        return STPError.OK;
                    }
                    else
                    {
                        return STPError.SendFail;
                    }
            }
            return STPError.NotSupported;
        }

        /// <summary>
        /// Internal method for getting STP data from device connection.
        /// </summary>
        /// <param name="data">Array of byte to fill with data</param>
        /// <param name="bufferlen">Length of data array buffer</param>
        /// <param name="bytesreceived">Bytes received reference</param>
        /// <returns>STPError return value indicating results of operation (OK == sucesss)</returns>
        private STPError GetRawData(ref byte[] data, uint bufferlen, ref uint bytesreceived)
        {
            return GetRawData(ref data, 0, bufferlen, ref bytesreceived);
        }

        /// <summary>
        /// Internal method for getting STP data from device connection
        /// </summary>
        /// <param name="data">Array of byte to fill with STP data</param>
        /// <param name="dataoffset">Offset into array to start filling in data</param>
        /// <param name="bufferlen">Length of data array buffer</param>
        /// <param name="bytesreceived">reference to count of bytes received</param>
        /// <returns>STPError return value indicating results of operation (OK == sucesss)</returns>
        private STPError GetRawData(ref byte[] data, int dataoffset, uint bufferlen, ref uint bytesreceived)
        {
            uint readqueue;
            FTDI.FT_STATUS ftstatus;
            byte[] rxqueue;

            switch (m_deviceType)
            {
                case STPDeviceType.USB:
                    if (m_FTDI.IsOpen == false)
                    {
                        return STPError.NotConnected;
                    }
                    readqueue = 0;
                    bytesreceived = 0;
                    ftstatus = m_FTDI.GetRxBytesAvailable(ref readqueue);
                    if ((ftstatus == FTDI.FT_STATUS.FT_OK))
                    {
                        // The read is capped at the smaller of the free space and the bytes the
                        // driver holds. If the driver has nothing, bufferlen becomes 0 and the
                        // method returns OK with nothing received.
                        if (readqueue < bufferlen)
                        {
                            bufferlen = readqueue;
                        }
                    }
                    if (bufferlen == 0)
                    {
                        return STPError.OK;
                    }
                    // The temporary array is sized to the driver's queue, not to bufferlen. That
                    // is at least as large as the read.
                    rxqueue = new byte[readqueue];
                    ftstatus = m_FTDI.Read(rxqueue, bufferlen, ref bytesreceived);
                    if (ftstatus == FTDI.FT_STATUS.FT_OK)
                    {
                        Buffer.BlockCopy(rxqueue, 0, data, dataoffset, (int)bytesreceived);
                        // Any inbound data, not only a heartbeat reply, counts as proof the link
                        // is alive.
                        m_HeartBeatRetryCount = 0;   // Any successful data reception resets the heart beat count..
                        m_LastHeartBeatTime = 0;
                        return STPError.OK;
                    }
                    else
                    {
                        return STPError.RecvFail;
                    }
            }
            return STPError.NotSupported;
        }

        /// <summary>
        /// Internal worker thread, used to process all input and output data to and from the STP device
        /// </summary>
        /// <param name="data">Parent STP device object</param>
        public void WorkerThread(object data)
        {
            STPDevice device = (STPDevice)data;
            int bufferlen = DEFAULT_BUFFER/2;
            int datalen = 0;
            int p;
            byte pktlen = 0;
            byte[] buffer = new byte[bufferlen];
            EventWaitHandle[] allevents;
            uint bytesreceived = 0;
            byte secondPacketLen;
            int eventresult;
            int cc;
            int checksum;
            uint retval;

            switch (device.m_deviceType)
            {
                case STPDeviceType.USB:
                    // For USB the driver signals hRecDataEvent when characters arrive. This must
                    // happen before the wait loop, or the receive branch is reached only through
                    // the timeout poll.
                    device.m_FTDI.SetEventNotification(FTDI.FT_EVENTS.FT_EVENT_RXCHAR, device.hRecDataEvent);
                    break;
                case STPDeviceType.RS232:
                    break;
            }
            

            // The array index of each handle must equal the EVENT_* constant, because WaitAny
            // returns that index. The RS232 and gateway constants have no handle here.
            allevents = new EventWaitHandle[3];
            allevents[EVENT_RX_DATA] = device.hRecDataEvent;
            allevents[EVENT_TX_DATA] = device.hSendDataEvent;
            allevents[EVENT_QUIT] = device.hQuitEvent;

            bytesreceived = 0;
            pktlen = 0;
            secondPacketLen = 3;
            // Open spins until this flag is set, so it must be set before the loop starts.
            device.m_bThreadRunning = true;
            while (device.m_bQuitWorkerThread == false)
            {
                // The 10 ms timeout drives the heartbeat clock in the default branch. Each timeout
                // adds 10 to m_LastHeartBeatTime, so the interval is measured in units of roughly
                // one millisecond.
                eventresult = WaitHandle.WaitAny(allevents, 10);
                switch (eventresult)
                {
                    case EVENT_RX_DATA:
                    case EVENT_RX_RS232_DATA:
                    case EVENT_RX_GATEWAY_DATA:
                        if (eventresult == EVENT_RX_DATA)
                        {
                            device.hRecDataEvent.Reset();
                        }

                        while (true)
                        {
                            // A read is asked only for the free space after datalen, so buffered
                            // bytes that are not yet a frame are kept between events. The buffer
                            // is 512 bytes, half of DEFAULT_BUFFER.
                            if (device.GetRawData(ref buffer, datalen, (uint)(bufferlen - datalen), ref bytesreceived) == STPError.OK)
                            {
                                datalen += (int)bytesreceived;
                                // here we go, I will try to do as little as possible in the main thread
                                // but I have to extract and decode the STP data which is needed.
                                if (bytesreceived > 0)
                                {
                                    // now incoming data has been placed in the buffer
                                    // do we have enough data for a complete packet
                                    while (datalen >= 3)
                                    {
                                        // The high bit of the first byte is masked off, so only
                                        // the low 7 bits must match the negotiated version. Any
                                        // other byte is dropped one at a time until the buffer
                                        // lines up on a frame start again.
                                        if ((buffer[0] & 0x7F) != (byte)device.Version)
                                        {
                                            // not a data 
                                            // move all data down one
                                            Buffer.BlockCopy(buffer, 1, buffer, 0, datalen - 1);
                                            datalen--;
                                            buffer[datalen] = 0;
                                            continue;
                                        }
                                        // good first byte 
                                        pktlen = buffer[2];
                                        // secondPacketLen is fixed at 3, so a whole frame takes
                                        // pktlen + 3 bytes. With pktlen 4, for example, 7 buffered
                                        // bytes are needed. Otherwise the loop waits for more
                                        // data, and the partial frame stays at the start of the
                                        // buffer.
                                        if ((pktlen + secondPacketLen) > datalen)
                                        {
                                            // for either V1 or V2 if the length of the STP packet is equal to or less than
                                            // the length we got back, we are not finished
                                            break;
                                        }
                                        if (device.Version == STPVersion.Version2)
                                        {
                                            // V2 and case where we may have more data..
                                            checksum = 0;
                                            // The sum covers bytes 0 to pktlen + 1, reduced modulo
                                            // 0x100. The check byte is its two's complement in 8
                                            // bits. A sum of 0x10 gives cc = 0xF0.
                                            for (p = 0; p < (pktlen + 2); p++)
                                            {
                                                checksum = (checksum + buffer[p]) % (0x100);
                                            }
                                            cc = (~checksum + 1) & (0xFF);

                                            // A mismatch is treated as a false frame start. Only
                                            // one byte is dropped before trying again, so a real
                                            // frame that starts inside the rejected bytes is still
                                            // found.
                                            if ((byte)cc != buffer[pktlen + 2])
                                            {
                                                // bad checksum, remove offset 1 and try again
                                                Buffer.BlockCopy(buffer, 1, buffer, 0, datalen - 1);
                                                datalen--;
                                                Array.Clear(buffer, datalen, bufferlen - datalen);
                                                continue;
                                            }
                                            // In version 2 the length byte counts the checksum as
                                            // well. It is reduced by one so the frame is built
                                            // without it, and it is added back before the buffer
                                            // is shifted.
                                            pktlen--;
                                        }

                                        // we have enough data - as a minimum for an STP frame, but not for an STP when in V2 mode
                                        // we can have a single byte left over, and if we are V2 mode another packet may already be here
                                        // but when we are V1 mode we know that it is exactly enough because the length is exact.
                                        STPFrame frame = new STPFrame(pktlen, device.Version, false);
                                        frame.SetRawData(buffer, frame.FrameSize);

                                        bool bDiscard = false;
                                        // Each heartbeat sent by this thread is expected to bring
                                        // back one management reply. That many management frames
                                        // are swallowed, so they never reach callers waiting on
                                        // the management channel, such as GetTime or
                                        // CreateChannel.
                                        if (((byte)frame.Channel == MANAGEMENT_CHANNEL_ID))
                                        {
                                            if (device.m_HeartBeatSent > 0)
                                            { 
                                                device.m_HeartBeatSent--;
                                                bDiscard = true;
                                            }
                                        }
                                        // A channel byte outside the channel table is dropped so
                                        // that the array index further down cannot go out of
                                        // range.
                                        if ((byte)frame.Channel >= device.m_Channels.Length)
                                        {
                                            bDiscard = true;
                                        }
                                        if (bDiscard == false)
                                        {
                                            lock (device.DataCriticalList)
                                            {
                                                STPChannel channel = device.m_Channels[(byte)frame.Channel];
                                                // Frames for channels that were never created, or
                                                // were closed, are dropped without notice, and no
                                                // queue holds them.
                                                if (channel.Active == true)
                                                {
                                                    // A second frame is built from the first one's raw
                                                    // data, and that copy is what gets queued.
                                                    STPFrame ftag = new STPFrame(pktlen, device.Version, false);
                                                    ftag.SetRawData(frame.RawData, frame.FrameSize);
                                                    channel.AddToRxQueue(ftag);
                                                    if (channel.ReceiveEvent != null)
                                                    {
                                                        channel.ReceiveEvent.Set();
                                                    }
                                                }
                                            }
                                        }
                                        // This undoes the version 2 decrement, so the shift
                                        // removes the whole frame including its checksum. A
                                        // version 1 frame has no checksum and was not decremented.
                                        if (device.Version == STPVersion.Version2)
                                            pktlen++;
                                        Buffer.BlockCopy(buffer, pktlen + secondPacketLen, buffer, 0, datalen - (pktlen + secondPacketLen));
                                        datalen -= (pktlen + secondPacketLen);
                                        Array.Clear(buffer, datalen, bufferlen - datalen);
                                    }
                                }
                            }
                            else
                            {
                                // and error occured during receive..
                                break;
                            }
                            // The read loop goes on while data keeps arriving and stops on the
                            // first empty read or failed read.
                            if (bytesreceived <= 0)
                                break;
                        }
                        break;

                    case EVENT_TX_DATA:
                        // The manual-reset event is cleared before the queues are drained. A Send
                        // made during the drain sets it again, so its frame is picked up on the
                        // next pass.
                        device.hSendDataEvent.Reset();
                        lock (device.DataCriticalList)
                        {
                            // Channels are drained in table order, starting at index 0, the
                            // management channel. Each channel's queue is emptied before the next,
                            // and all of it runs under DataCriticalList.
                            foreach (STPChannel channel in device.m_Channels)
                            {
                                if (channel.GetTxBufferSize() > 0)
                                {
                                    STPFrame frame;
                                    while (true)
                                    {
                                        if (channel.GetFromTxQueue(out frame) == false)
                                            break;

                                        byte[] bframe = frame.RawData;
                                        byte rawlen = frame.FrameSize;
                                        // SentEvent is set only when the write succeeded.
                                        if (device.SendRawData(bframe, rawlen) == STPError.OK && channel.SentEvent != null)
                                        {
                                            channel.SentEvent.Set();
                                        }
                                    }
                                }
                            }
                        }
                        break;

                    case EVENT_QUIT:
                        device.m_bQuitWorkerThread = true;
                        break;

                    // This branch also runs for timeouts and for any index not handled above.
                    default:     //WaitHandle.WaitAny returns a 258L when timing out.
                        if (device != null)
                        {
                            device.m_LastHeartBeatTime += 10;
                            // Any successful read resets m_LastHeartBeatTime and the retry count
                            // in GetRawData, so heartbeats go out only while the link is silent.
                            // With the interval at 2000, that is after about 2 s of silence.
                            if (device.m_LastHeartBeatTime > device.m_HeartBeatInterval)
                            {
                                // Only a heartbeat that was sent awaits a reply to swallow.
                                if (device.SendStp(device.ManagementChannel, new byte[] { 0x05, 0x07 }) == STPError.OK)
                                    device.m_HeartBeatSent++;
                                device.m_LastHeartBeatTime = 0;
                                device.m_HeartBeatRetryCount++;
                                // After more than 3 heartbeats with no data in between, the thread
                                // reports a comm error and exits. This does not happen while
                                // RestartThread is running. The return skips the loop-exit code,
                                // but m_bThreadRunning is cleared first, so Close does not wait on
                                // a dead thread.
                                if (device.m_HeartBeatRetryCount > 3)
                                {
                                    if (device.bRestarting == false)
                                    {
                                        device.m_bThreadRunning = false;
                                        device.CommError();
                                        return;
                                    }
                                }
                            }
                            if (device.m_deviceType == STPDeviceType.USB)
                            {
                                retval = 0;
                                // This polls the FTDI queue in case the RXCHAR event notification
                                // was missed, and signals the receive event so the bytes are read
                                // on the next pass.
                                device.m_FTDI.GetRxBytesAvailable(ref retval);
                                if (retval > 0)
                                {
                                    device.hRecDataEvent.Set();
                                }
                            }
                        }
                        else
                        {
                            device.m_bQuitWorkerThread = true;
                        }
                        break;
                }
            }
            switch (device.m_deviceType)
            {
                case STPDeviceType.USB:
                    break;
                case STPDeviceType.RS232:
                    break;
            }
            
            device.m_bThreadRunning = false;
        }

        /// <summary>
        /// Restarts the internal worker thread.
        /// </summary>
        public void RestartThread() 
        {
            STPDevice device = this;

            // While bRestarting is set, GetDeviceStatus reports Offline, and the worker thread
            // does not give up after missed heartbeats.
            device.bRestarting = true;
            if (device.m_deviceStatus == STPDeviceStatus.Online)
            {
                switch (device.m_deviceType)
                {
                    case STPDeviceType.USB:
                        if (device.m_FTDI != null)
                            device.m_FTDI.Close();
                        break;
                    case STPDeviceType.RS232:
                        break;
                }
                device.m_deviceStatus = STPDeviceStatus.Offline;

                if (device.hStatusEvent != null)
                {
                    device.hStatusEvent.Set();
                }
            }

            // Pending heartbeat replies are forgotten, so the first management replies after the
            // reopen are not swallowed.
            device.m_HeartBeatSent = 0;

            FTDI.FT_STATUS ftstatus;
            switch (device.m_deviceType)
            {
                case STPDeviceType.USB:
                    // This reopens the way Open did, from m_SerialNumber.
                    ftstatus = device.OpenFTDI();
                    if (ftstatus == FTDI.FT_STATUS.FT_OK)
                    {
                        ftstatus = device.m_FTDI.ResetDevice();
                        device.m_FTDI.SetLatency(0x2);
                        device.m_FTDI.SetUSBParameters(0x100, 0x1000);
                        device.m_FTDI.SetBaudRate(device.USBBaud);
                        // This gives the device time to settle after reset and configuration
                        // before traffic starts. Open waits for the same 300 ms.
                        Thread.Sleep(300);
                        // The new handle needs the receive notification again, and a worker that
                        // exited on a comm error is started again.
                        device.m_FTDI.SetEventNotification(FTDI.FT_EVENTS.FT_EVENT_RXCHAR, device.hRecDataEvent);
                        if (device.m_bThreadRunning == false)
                        {
                            device.StartWorkerThread();
                        }
                    }
                    break;
                case STPDeviceType.RS232:
                    break;
                case STPDeviceType.JABBER:
                    break;
                case STPDeviceType.GATEWAY:
                    break;
            }

            device.ManagementChannel.ClearRxQueue();
            device.ManagementChannelEvent.Reset();
            // The status must be Online before SendHeartBeat, because SendStp and RecvStp refuse
            // to run otherwise.
            device.m_deviceStatus = STPDeviceStatus.Online;
            if (device.SendHeartBeat(true) == STPError.OK)
            {
                // otherwise all channnels are deleted, now we need to open the ones that are active.
                for (int i = 0; i < (int)STPComponentID.MaxComponentID; i++)
                {
                    if (i != MANAGEMENT_CHANNEL_ID && device.m_Channels[i].Active)
                    {
                        // restart the channels that have been created; the management channel is
                        // not one of them. The event is reset so that only this reply ends the wait.
                        device.ManagementChannel.ClearRxQueue();
                        device.ManagementChannelEvent.Reset();
                        device.SendStp(device.ManagementChannel, new byte[] { 0x03, (byte)i });
                        bool bFailed = false;
                        if (device.ManagementChannelEvent.WaitOne(device.ChannelCreateTimeout))
                        {
                            byte[] chanrxbuffer = new byte[2];
                            bFailed = (device.RecvStp(device.ManagementChannel, ref chanrxbuffer) != STPError.OK);
                            if (chanrxbuffer != null && !bFailed)
                            {
                                // RecvStp gives the whole frame, so the payload starts at byte 3.
                                // A reply whose first payload byte is 1 means success, and only
                                // then is the channel ID taken from the next byte.
                                if (chanrxbuffer[3] != 1)
                                {
                                    bFailed = true;
                                }
                                else
                                {
                                    device.m_Channels[i].ID = (STPComponentID)chanrxbuffer[4];
                                }
                            }
                            device.ManagementChannelEvent.Reset();
                        }
                        else
                        {
                            bFailed = true;
                        }
                        if (bFailed == true)
                        {
                            // One failed channel marks the device Offline, but the loop still goes
                            // on to the remaining channels.
                            device.m_deviceStatus = STPDeviceStatus.Offline;
                        }
                        else
                        {
                            if (device.hStatusEvent != null)
                            {
                                device.hStatusEvent.Set();
                            }
                        }
                    }
                }
            }
            else
            {
                device.m_deviceStatus = STPDeviceStatus.Offline;
                device.bRestarting = false;
                return;
            }
            device.bRestarting = false;
            device.ManagementChannelEvent.Reset();
        }
        /// <summary>
        /// Internal function to check the CAN bus channels for lost messages and update the status of the CAN bus
        /// </summary>
        /// <param name="frame">The received CAN bus channel data</param>
        /// <returns>A boolean indication that the can bus status has changed or not...  (Not used)</returns>
        private bool CheckCanMsgForStatus(ref STPFrame frame)
        {
            return false;
        }
        /// <summary>
        /// Opens the FTDI handle for m_SerialNumber, for Open and RestartThread alike.
        /// </summary>
        private FTDI.FT_STATUS OpenFTDI()
        {
            string serialNumberToCheck = m_SerialNumber;
            // Serial numbers with the "AVG" prefix are opened by USB location. The rest of the
            // string, trimmed, is parsed as the location ID, and anything that cannot be parsed
            // falls back to location 0.
            if (serialNumberToCheck.StartsWith("AVG"))
            {
                serialNumberToCheck = serialNumberToCheck.Remove(0, 3);
                serialNumberToCheck = serialNumberToCheck.Trim();

                uint location = 0;
                try
                {
                    location = uint.Parse(serialNumberToCheck);
                }
                catch
                {
                    location = 0;
                }
                return m_FTDI.OpenByLocation(location);
            }
            return m_FTDI.OpenBySerialNumber(m_SerialNumber);
        }

        /// <summary>
        /// Starts the worker thread and waits, with no timeout, until it is in its loop.
        /// </summary>
        private void StartWorkerThread()
        {
            m_bQuitWorkerThread = false;
            m_WorkerThread = new Thread(new ParameterizedThreadStart(WorkerThread));
            m_WorkerThread.Name = "Worker Thread";
            m_WorkerThread.Start(this);
            while (m_bThreadRunning == false)
            {
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Open a STP device for communication
        /// </summary>
        /// <param name="deviceType">STP device type</param>
        /// <param name="serialnumber">Serial number of the STP device</param>
        /// <returns>STPError OK if successful, else an error listing the reason for failure.</returns>
        public STPError Open(STPDeviceType deviceType, string serialnumber)
        {
            return Open(deviceType, serialnumber, null, DEFAULT_USB_BAUD);
        }

        /// <summary>
        /// Open a STP device for communication
        /// </summary>
        /// <param name="deviceType">STP device type</param>
        /// <param name="serialnumber">Serial number of the STP device</param>
        /// <param name="szOptions">Device specific code string</param>
        /// <param name="baud">Baud rate for device if appropriate.  For USB devices set around 900,000</param>
        /// <returns>STPError OK if successful, else an error listing the reason for failure.</returns>
        public STPError Open(STPDeviceType deviceType, string serialnumber, string szOptions, uint baud)
        {
            USBBaud = baud;

            m_deviceType = deviceType;
            m_SerialNumber = serialnumber;
            ChannelCreateTimeout = STP_TIMEOUT;
            
            m_HeartBeatInterval = STP_TIMEOUT;
            m_HeartBeatSent = 0;

            FTDI.FT_STATUS ftstatus;
            switch (m_deviceType)
            {
                case STPDeviceType.USB:
                    {
                        // Reopening an online device closes it first, which also stops the worker
                        // thread.
                        if (m_deviceStatus == STPDeviceStatus.Online)
                        {
                            Close();
                        }
                        ftstatus = OpenFTDI();
                        if (ftstatus == FTDI.FT_STATUS.FT_OK)
                        {
                            ftstatus = m_FTDI.ResetDevice();
                            // The status stays Offline until the management channel is set up
                            // below.
                            m_deviceStatus = STPDeviceStatus.Offline;
                            m_FTDI.SetLatency(0x2);
                            m_FTDI.SetUSBParameters(0x100, 0x1000);
                            m_FTDI.SetBaudRate(USBBaud);
                            // This sets 8 data bits; the 0, 0 arguments go to
                            // FTDI.SetDataCharacteristics as stop bits and parity.
                            m_FTDI.SetDataCharacteristics(8, 0, 0);
                            Thread.Sleep(300);
                            StartWorkerThread();
                        }
                        else
                        {
                            m_deviceStatus = STPDeviceStatus.NotDetected;                            
                            return STPError.CouldNotConnect;
                        }
                    }
                    break;
                case STPDeviceType.RS232:
                    return STPError.NotSupported;
                default:
                    return STPError.NotSupported;
            }

            // The management channel is locked, so CreateChannel on ID 0 returns an error. Its
            // receive notification goes to ManagementChannelEvent, which the request and reply
            // methods wait on.
            ManagementChannel.Active = true;
            ManagementChannel.Locked = true;
            CreateChannelReceiveNotification(ManagementChannel, ManagementChannelEvent);
            m_deviceStatus = STPDeviceStatus.Online;
            // try v2 with no version specified
            int retries = 3;
            STPVersion trial = STPVersion.Version2;
            // Each try sends a heartbeat, which is a time request. trial records a candidate
            // version, but Version is never assigned from it, so frames keep using the current
            // Version. After 3 rounds that all fail, about 3 s of sleeps plus the timeouts, the
            // open fails.
            while (retries-- > 0)
            {
                trial = STPVersion.Version2;
                if (SendHeartBeat(true) == STPError.OK)
                    break;

                trial = STPVersion.Version1;
                if (SendHeartBeat(true) == STPError.OK)
                    break;

                trial = STPVersion.Unknown;

                Thread.Sleep(1000);
                
            }

            if (trial == STPVersion.Unknown)
            {
                // The handle is closed and the worker stopped, so a retry starts afresh.
                Close();
                m_deviceStatus = STPDeviceStatus.Offline;
                return STPError.CouldNotConnect;
            }
 
            ManagementChannelEvent.Reset();
            if (hStatusEvent != null)
            {
                hStatusEvent.Set();
            }
            return STPError.OK;
        }

        /// <summary>
        /// Close a STPDevice talking to a unit
        /// </summary>
        /// <returns>STPError OK if successful, else an error listing the reason for failure.</returns>
        public STPError Close()
        {
            // Channels are only marked inactive. No delete request is sent to the unit.
            foreach (STPChannel channel in m_Channels)
            {
                if (channel.Active == true)
                {
                    channel.Active = false;
                }
            }

            try
            {
                // Closing depends on the worker thread seeing this flag. The thread's wait returns
                // within about 10 ms.
                m_bQuitWorkerThread = true;
            }
            catch
            {
            }
            {
                int timeout = 500;
                // This waits up to about 5 s, 500 polls of 10 ms, for the worker to exit, then
                // closes the port either way.
                while (m_bThreadRunning && (--timeout > 0))
                {
                    Thread.Sleep(10);
                }

                switch (m_deviceType)
                {
                    case STPDeviceType.USB:
                        {
                            if (m_FTDI.IsOpen)
                            {
                                m_FTDI.Close();
                            }
                            m_deviceStatus = STPDeviceStatus.Offline;
                        }
                        break;
                    default:
                        return STPError.NotSupported;
                }
                if (hStatusEvent != null)
                {
                    hStatusEvent.Set();
                }
                return STPError.OK;
            }
        }
        /// <summary>
        /// Returns the status of the STP device, as one of the values STPDeviceStatus
        /// </summary>
        /// <returns></returns>
        public STPDeviceStatus GetDeviceStatus()
        {
            if (bRestarting)
            {
                return STPDeviceStatus.Offline;
            }
            return m_deviceStatus;
        }

        /// <summary>
        /// Returns or sets the STP device status notification event, raised when the overall STPDevice is put on or offline. (available in all versions of API)
        /// </summary>
        public EventWaitHandle StatusNotification
        {
            get
            {
                return hStatusEvent;
            }
            set
            {
                hStatusEvent = value;
            }
        }

        /// <summary>
        /// Create as STPChannel on the HPS unit.  This must be done before attempting any communications with the channel.
        /// </summary>
        /// <param name="channelID">STPComponentID of STPChannel to open.</param>
        /// <param name="dwBufferSize">uint, buffer size.</param>
        /// <param name="bShared">Boolean, determines if the channel is shared between another client or only locked to this client.</param>
        /// <returns>STPError OK if successfull, else an error listing the reason for failure.</returns>
        public STPError CreateChannel(STPComponentID channelID, uint dwBufferSize, bool bShared, bool datachannel)
        {
            bool bFailed;

            if (m_deviceStatus != STPDeviceStatus.Online)
            {
                return STPError.NotConnected;
            }
            if (channelID >= STPComponentID.MaxComponentID)
            {
                return STPError.InvalidChannel;
            }
            // A locked channel is refused whether or not sharing was asked for. The error code
            // only tells which kind of request it was.
            if (m_Channels[(int)channelID].Locked && (bShared == false))
            {
                return STPError.CantLockChannel;
            }
            if (m_Channels[(int)channelID].Locked && (bShared == true))
            {
                return STPError.ChannelLocked;
            }
            // Old replies are cleared so the next management frame read is the reply to this
            // create request. ClearRxQueue and Reset must both come before the send.
            ManagementChannel.ClearRxQueue();
            ManagementChannelEvent.Reset();
            SendStp(ManagementChannel, new byte[] { 0x03, (byte)channelID });
            bFailed = false;
            if (ManagementChannelEvent.WaitOne(ChannelCreateTimeout))
            {
                byte[] chanrxbuffer = new byte[2];
                // RecvStp gives the whole frame, so the payload starts at byte 3. Its first byte
                // is 1 on success, and only then does the next carry the channel ID the unit
                // assigned.
                if (RecvStp(ManagementChannel, ref chanrxbuffer) != STPError.OK || chanrxbuffer[3] != 1)
                {
                    bFailed = true;
                }
                else
                {
                    m_Channels[(int)channelID].ID = (STPComponentID)chanrxbuffer[4];
                }
            }
            else
            {
                bFailed = true;
            }
            if (bFailed == true)
            {
                return STPError.ChannelCreateFailed;
            }
            lock (DataCriticalList)
            {
                m_Channels[(int)channelID].Active = true;
                // Active is set under the lock the worker uses for routing, so frames are queued
                // only once the channel is fully registered.
                m_Channels[(int)channelID].Locked = !bShared;
            }
            return STPError.OK;
        }

        /// <summary>
        /// Create as STPChannel on the HPS unit.  This must be done before attempting any communications with the channel.
        /// </summary>
        /// <param name="channelID">STPComponentID of STPChannel to open.</param>
        /// <param name="dwBufferSize">uint buffer size.</param>
        /// <param name="bShared">Boolean, determines if the channel is shared between another client or only locked to this client.</param>
        /// <returns>STPError OK if successfull, else an error listing the reason for failure.</returns>
        public STPError CreateChannel(STPComponentID channelID, uint dwBufferSize, bool bShared)
        {
            return CreateChannel(channelID, dwBufferSize, bShared, true);
        }

        /// <summary>
        /// Create as STPChannel on the HPS unit.  This must be done before attempting any communications with the channel.
        /// </summary>
        /// <param name="channelID">STPComponentID of STPChannel to open.</param>
        /// <param name="dwBufferSize">uint buffer size.</param>
        /// <returns>STPError OK if successfull, else an error listing the reason for failure.</returns>
        public STPError CreateChannel(STPComponentID channelID, uint dwBufferSize)
        {
            return CreateChannel(channelID, dwBufferSize, false, true);
        }

        /// <summary>
        /// Create as STPChannel on the HPS unit.  This must be done before attempting any communications with the channel.
        /// </summary>
        /// <param name="channelID">STPComponentID of STPChannel to open.</param>
        /// <returns>STPError OK if successfull, else an error listing the reason for failure.</returns>
        public STPError CreateChannel(STPComponentID channelID)
        {
            return CreateChannel(channelID, DEFAULT_BUFFER, false, true);
        }

        /// <summary>
        /// Delete a STP Channel created by CreateChannel.  This must only be done when after all communications for a channel has been completed.
        /// only ONE client can delete a channel when it has been created as a shared channel.  
        /// </summary>
        /// <param name="channel">STPChannel object to delete</param>
        /// <returns>STPError OK if successfull, else an error listing the reason for failure.</returns>
        public STPError DeleteChannel(STPChannel channel)
        {
            if (channel == null)
            {
                return STPError.InvalidChannel;
            }

            // Only the flush of the request is awaited; no reply is waited for. The loop polls the
            // management transmit queue in 10 ms steps, up to ChannelCreateTimeout, and signals
            // the worker each time.
            SendStp(ManagementChannel, new byte[] { 0x04, (byte)channel.ID });

            // its up to the caller to check for replies, and deal with the return frame from HPS
            for (int i = 0; i < ChannelCreateTimeout; i += 10)
            {
                if (ManagementChannel.GetTxQueueSize() == 0)
                {
                    break;
                }
                else
                {
                    hSendDataEvent.Set();
                    Thread.Sleep(10);
                }
            }
            // The local channel is freed even when the request was not flushed in time.
            lock (DataCriticalList)
            {
                m_Channels[(int)channel.ID].Locked = false;
                m_Channels[(int)channel.ID].Active = false;
            }
            return STPError.OK;
        }

        /// <summary>
        /// Checks a data channel for the incoming and outgoing packet queue sizes.
        /// </summary>
        /// <param name="channel">A valid open channel to check</param>
        /// <param name="dwInputMsgs">Out Parameter, the number of incoming messages in the queue waiting to be processed.</param>
        /// <param name="dwOutputMsgs">Out Parameter, the number of outgoing messages in the queue waiting to be processed.</param>
        /// <returns></returns>
        public STPError GetChannelStatus(STPChannel channel, out int dwInputMsgs, out int dwOutputMsgs)
        {
            dwInputMsgs = dwOutputMsgs = 0;
            if (channel == null)
            {
                return STPError.InvalidChannel;
            }
            dwInputMsgs = channel.GetRxBufferSize();
            dwOutputMsgs = channel.GetTxBufferSize();
            return STPError.OK;
        }
        /// <summary>
        /// Creates a Event/Wait handle to be used by the STPAPI to notify the client of incoming data on a particular channel.
        /// To stop the notificaton the value passed for hEvent must be set to NULL.
        /// </summary>
        /// <param name="channel">STPChannel object to attached the notification to.</param>
        /// <param name="hEvent">An EventWaitHandle object that the caller will be notified on. (Caller must used one of the sub classes of EventWaitHandle).</param>
        /// <returns>STPError OK if successfull, else an error listing the reason for failure.</returns>
        public STPError CreateChannelReceiveNotification(STPChannel channel, EventWaitHandle hEvent)
        {
            if (channel == null)
            {
                return STPError.InvalidChannel;
            }
            channel.ReceiveEvent = hEvent;
            return STPError.OK;
        }


        /// <summary>
        /// Sends STP data to the unit on the channel.
        /// </summary>
        /// <param name="channel">channelID, as returned by CreateChannel call.</param>
        /// <param name="datalength">length of the buffer to send to the unit (in bytes).</param>
        /// <param name="data">flat array of bytes that contains the data to be sent, valid STP data must be in this buffer.</param>
        /// <returns>STPError OK if successfull, else an error listing the reason for failure.</returns>
        public STPError SendStp(STPChannel channel, int datalength, byte[] data, bool control_frame)
        {
            if (m_deviceStatus != STPDeviceStatus.Online)
            {
                return STPError.NotConnected;
            }
            if (channel == null)
            {
                return STPError.InvalidChannel;
            }
            // The datalength argument is not used; the frame is built from the whole data array.
            STPFrame txFrame = new STPFrame(data, this.Version, control_frame);
            txFrame.Channel = channel.ID;
            STPError error = channel.AddToTxQueue(txFrame);
            if (error != STPError.OK)
            {
                throw new STPException(error);
            }
            hSendDataEvent.Set();
            return STPError.OK;
        }

        /// <summary>
        /// Sends STP data to the unit on the channel.
        /// </summary>
        /// <param name="channel">channelID, as returned by CreateChannel call.</param>
        /// <param name="datalength">length of the buffer to send to the unit (in bytes).</param>
        /// <param name="data">flat array of bytes that contains the data to be sent, valid STP data must be in this buffer.</param>
        /// <returns>STPError OK if successfull, else an error listing the reason for failure.</returns>
        public STPError SendStp(STPChannel channel, int datalength, byte[] data)
        {
            return SendStp(channel, datalength, data, false);
        }

        public STPError SendStp(STPChannel channel, byte[] data)
        {
            return SendStp(channel, data.Length, data, false);
        }

        public STPError RecvStp(STPChannel channel, int datalength, ref byte[] data, int timeout)
        {
            // This polls every 100 ms. A timeout of 0 or below still makes one check. The
            // datalength argument is set but never returned.
            do
            {
                int dwInputMessages;
                int dwOutputMessages;
                if (GetChannelStatus(channel, out dwInputMessages, out dwOutputMessages) == STPError.OK)
                {
                    if (dwInputMessages > 0)
                    {
                        STPError retval = RecvStp(channel, ref data);
                        if (retval == STPError.OK)
                        {
                            datalength = data.Length;
                        }
                        else
                        {
                            datalength = 0;
                        }
                        return retval;
                    }
                }
                Thread.Sleep(100);
                if (timeout >= 100)
                {
                    timeout -= 100;
                }
                else
                {
                    timeout = 0;
                }
            } while (timeout > 0);

            return STPError.Timeout;
        }

        /// <summary>
        /// Receives non blocking STP data from the specific channel. 
        /// </summary>
        /// <param name="channel">STPChannel to receive data from.</param>
        /// <param name="datalength">length of the buffer to receive (Note: this is an IN and OUT parameter, the OUT value contains the actuall length of the buffer received).</param>
        /// <param name="data">flat array of bytes that is the incoming data, valid STP data will be in this buffer.</param>
        /// <returns>STPError OK if successfull, else an error listing the reason for failure.</returns>
        public STPError RecvStp(STPChannel channel, ref int datalength, ref byte[] data)
        {
            if (m_deviceStatus != STPDeviceStatus.Online)
            {
                return STPError.NotConnected;
            }
            if (channel == null)
            {
                return STPError.InvalidChannel;
            }

            STPFrame frame = channel.PeekRxQueue();
            if (frame == null)
            {
                return STPError.NoData;
            }
            // datalength is the caller's buffer size going in and the payload size coming out. Too
            // small a buffer leaves the frame in the queue for a later call.
            if (datalength < frame.DataSize)
            {
                return STPError.BufferToSmall;
            }
            channel.GetFromRxQueue(out frame);
            datalength = frame.DataSize;
            frame.Data.CopyTo(data, 0);
            return STPError.OK;
        }


        public STPError RecvStp(STPChannel channel, ref byte[] data)
        {
            if (m_deviceStatus != STPDeviceStatus.Online)
            {
                data = null;
                return STPError.NotConnected;
            }
            if (channel == null)
            {
                data = null;
                return STPError.InvalidChannel;
            }

            STPFrame frame=null;
            if (channel.GetFromRxQueue(out frame) == false)
            {
                return STPError.NoData;
            }
            if (frame == null)
            {
                return STPError.NoData;
            }
            // The frame's own data array is returned, not a copy.
            data = frame.Data;
            return STPError.OK;
        }
        /// <summary>
        /// Waits for a notification on the management channel.
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public STPError WaitForChanZeroRecv(int timeout)
        {
            if (m_deviceStatus != STPDeviceStatus.Online)
            {
                return STPError.NotConnected;
            }
            if (ManagementChannelEvent.WaitOne(timeout))
            {
                return STPError.OK;
            }
            return STPError.Timeout;
        }

        /// <summary>
        /// Query the STP device for firmware version, HPS serial number and type of firmware loaded.
        /// Results are stored in the supplied STPVersionInfo object
        /// </summary>
        /// <param name="info">STPVersionInfo object containing STP Device firmware information</param>
        /// <returns>STPError OK if successfull, else an error listing the reason for failure.</returns>
        public STPError GetVersionInfo(ref STPVersionInfo info)
        {
            info.Clear();
            if (m_deviceStatus != STPDeviceStatus.Online)
            {
                return STPError.NotConnected;
            }
            
            // Each request resets the event before it is sent, so a reply left over from an
            // earlier request cannot satisfy this wait. A request that times out is skipped
            // without error, so info may be only partly filled when OK is returned.
            ManagementChannelEvent.Reset();
            SendStp(ManagementChannel, new byte[] { 0x05, 0x00 });
            if (ManagementChannelEvent.WaitOne(STP_TIMEOUT))
            {
                byte[] payload = null;
                STPError retval = RecvStp(ManagementChannel, ref payload);
                if (retval != STPError.OK)
                {
                    return retval;
                }
                retval = info.ParseFirmwareVersion(ref payload);
                if (retval != STPError.OK)
                {
                    return retval;
                }
            }

            ManagementChannelEvent.Reset();
            SendStp(ManagementChannel, new byte[] { 0x05, 0x02 });
            if (ManagementChannelEvent.WaitOne(STP_TIMEOUT))
            {
                byte[] payload = null;
                STPError retval = RecvStp(ManagementChannel, ref payload);
                if (retval != STPError.OK)
                {
                    return retval;
                }
                retval = info.ParseHardwareSerialNumber(ref payload);
                if (retval != STPError.OK)
                {
                    return retval;
                }
            }

            ManagementChannelEvent.Reset();
            SendStp(ManagementChannel, new byte[] { 0x05, 0x01 });
            if (ManagementChannelEvent.WaitOne(STP_TIMEOUT))
            {
                byte[] payload = null;
                STPError retval = RecvStp(ManagementChannel, ref payload);
                if (retval != STPError.OK)
                {
                    return retval;
                }
                retval = info.ParseFirmwareVariantName(ref payload);
                if (retval != STPError.OK)
                {
                    return retval;
                }
            }
            return STPError.OK;
        }

        /// <summary>
        /// Query the STP device for it's timer.
        /// </summary>
        /// <param name="timestamp">Out parameter of STP unit's micro second timer (Poorly named.. it's actually in microseconds ;)</param>
        /// <returns>STPError OK if successfull, else an error listing the reason for failure.</returns>
        public STPError GetTime(out uint timestamp)
        {
            timestamp = 0;
            if (m_deviceStatus != STPDeviceStatus.Online)
            {
                return STPError.NotConnected;
            }

            // Old replies are cleared and the event reset first, as CreateChannel does, so a
            // management reply still pending cannot be read as the time. The result is read
            // little-endian from bytes 3 to 6: 3, 4, 5 and 6 holding 0x01, 0x02, 0x03, 0x04 give
            // 0x04030201. If the wait or the read fails, NotConnected is returned.
            ManagementChannel.ClearRxQueue();
            ManagementChannelEvent.Reset();
            SendStp(ManagementChannel, new byte[] { 0x05, 0x07 });
            if (ManagementChannelEvent.WaitOne(STP_TIMEOUT))
            {
                byte[] mgt = null;
                STPError retval = RecvStp(ManagementChannel, ref mgt);
                if (retval != STPError.OK)
                {
                    timestamp = 0;
                }
                else
                {
                    timestamp = (uint)((uint)mgt[6] << 24);
                    timestamp = timestamp | (uint)((uint)mgt[5] << 16);
                    timestamp = timestamp | (uint)((uint)mgt[4] << 8);
                    timestamp = timestamp | (uint)mgt[3];
                    return STPError.OK;
                }
            }
            return STPError.NotConnected;
        }

        /// <summary>
        ///  This message can be used to test the channel, can be sent as periodically as needed. 
        /// The rate is up to the test designer.  
        /// The HPS will respond when ever it is received, provided the Heartbeat timeout has not expired
        /// </summary>
        /// <param name="bReallySend"></param>
        /// <returns>STPError OK if successfull, else an error listing the reason for failure.</returns>
        public STPError SendHeartBeat(bool bReallySend)
        {
            // Every heartbeat, including those sent during Open and RestartThread, is a blocking
            // time request. bReallySend is ignored.
            uint dwTime;
            return GetTime(out dwTime);
        }
        /// <summary>
        /// Sends the Management Ping message to HPS to hold connection open.
        /// </summary>
        /// <returns>STPError OK if successfull, else an error listing the reason for failure.</returns>
        public STPError SendHeartBeat()
        {
            return SendHeartBeat(false);
        }

        /// <summary>
        /// Sends a STP Management Request, returns once a reply is received or a timeout occurs.
        /// The timeout value is passed to the STP_Initiate function.
        /// </summary>
        /// <param name="request">STPManagementFrameBuilder containing the request to send.</param>
        /// <param name="reply">STPManagementFrameBuilder containing the reply.</param>
        /// <param name="dwTimeout">uint specifying the LLD stack timeout in milli seconds, if zero this value is ignored and the value from the STP_Initialize call is used.</param>
        /// <returns></returns>
        public STPError ManagementRequest(STPManagementFrameBuilder request, STPManagementFrameBuilder reply, uint dwTimeout)
        {
            return STPError.OK;
        }

        /// <summary>
        /// Decodes the frame as a management frame and updates the channel it is associated with.
        /// </summary>
        /// <param name="frame">STPFrame that contains the packet to decode.</param>
        /// <returns>STPError OK if successfull, else an error listing the reason for failure.</returns>
        public STPError DecodeManagmentFrames(STPFrame frame)
        {
            if (m_deviceStatus != STPDeviceStatus.Online)
            {
                return STPError.NotConnected;
            }
            // Slot 8 is hard-wired here.
            if (m_Channels[8].Active == false)
            {
                return STPError.InvalidChannel;
            }
            STPManagementFrameBuilder mfb = new STPManagementFrameBuilder(frame);
            if (mfb.RequestID == STPManagementRequest.E_MGMT_NOTIFICATION)
            {
                STPManagementFrameBuilder ftag;
                lock (ManagementCriticalList)
                {
                    foreach (STPManagementChannel channel in m_ManChannels[(int)mfb.ChannelID].Channels)
                    {
                        ftag = new STPManagementFrameBuilder();
                        // Only frame.DataSize bytes are copied into each listener's own frame.
                        Buffer.BlockCopy(mfb.Data, 0, ftag.Data, 0, frame.DataSize);
                        channel.ManagementNotifyQueue.Add(ftag);
                        if (channel.ReceiveEvent != null)
                        {
                            channel.ReceiveEvent.Set();
                        }
                    }
                }
            }
            else
            {
                if (mfb.ChannelID >= STPComponentID.MaxComponentID)
                {
                    return STPError.InvalidChannel;
                }
                if (m_ManChannels[(int)mfb.ChannelID].ChannelCount == 0)
                {
                    return STPError.NotConnected;
                }
                lock (ManagementCriticalList)
                {
                    foreach (STPManagementChannel channel in m_ManChannels[(int)mfb.ChannelID].Channels)
                    {
                        if (channel.ExpectReply == true)
                        {
                            channel.ExpectReply = false;
                            channel.ReceiveEvent.Set();
                        }
                    }
                }
            }
            return STPError.OK;
        }

        /// <summary>
        /// Decodes the frame as a management frame and updates the channel it is associated with.
        /// </summary>
        /// <param name="frame">STPFrame that contains the packet to decode.</param>
        /// <returns>STPError OK if successfull, else an error listing the reason for failure.</returns>
        public STPError DecodeManagmentFramesV2(STPFrame frame)
        {
            STPManagementFrameBuilder mfb;

            if (m_deviceStatus != STPDeviceStatus.Online)
            {
                return STPError.NotConnected;
            }
            if (frame.IsManagement == false)
            {
                return STPError.NotManagement;
            }
            
            mfb = new STPManagementFrameBuilder(frame);
            if (mfb.ChannelID >= STPComponentID.MaxComponentID)
            {
                return STPError.InvalidChannel;
            }
            lock (ManagementCriticalList)
            {
                // Only channels stored as STPManagementChannel receive replies. Others are ignored
                // and OK is returned.
                if (Channels[(int)mfb.ChannelID] is STPManagementChannel)
                {
                    STPManagementChannel channel = (Channels[(int)mfb.ChannelID] as STPManagementChannel);
                    if (channel.ExpectReply == true)
                    {
                        channel.ReceiveFrame.CopyFrom(frame);
                        channel.ExpectReply = false;
                        channel.ReceiveEvent.Set();
                    }
                }
            }
            return STPError.OK;
        }

        /// <summary>
        /// Slot 0 is the management channel, matching MANAGEMENT_CHANNEL_ID.
        /// </summary>
        public STPChannel ManagementChannel
        {
            get
            {
                return m_Channels[0];
            }
        }
    }
}
