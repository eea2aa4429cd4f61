using System;
using Quanetia.Hardware.Protocols.STP.Data;
using System.Diagnostics;
using System.Threading;

namespace Quanetia.Hardware.Protocols.STP.Channel
{
    /// <summary>
    /// Driver for one CAN interface on an STP device, always bound to device channel 1. It builds
    /// send frames, polls for transmit completion and filters received frames by interface number.
    /// </summary>
    public class CAN
    {
        /// <summary>
        /// Sentinel, not a real wait: passing int.MaxValue to a send or receive method selects the
        /// device's STPTimeout instead.
        /// </summary>
        public const int CAN_TIMEOUT = int.MaxValue;
        /// <summary>
        /// 10000 ticks of 100 ns make one millisecond, so 250 ms becomes 2,500,000 ticks.
        /// </summary>
        private const long MS_TO_TICKS = 10000;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private EventWaitHandle m_TxEvent;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private EventWaitHandle m_RxEvent;

        public System.Threading.EventWaitHandle SendEvent
        {
            get { return m_TxEvent; }
            set { m_TxEvent = value; }
        }


        public System.Threading.EventWaitHandle RecvEvent
        {
            get { return m_RxEvent; }
            set { m_RxEvent = value; }
        }


        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private byte[] m_rxBuffer = new byte[255];

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private STPDevice m_Device;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private byte m_Interface;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int m_Timeout;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private UInt32 m_dwTimeStampOffset;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool bResetTimeStamp;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool m_Active;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private STPChannel m_Channel;
        public STPChannel Channel
        {
            get { return m_Channel; }
            set { m_Channel = value; }
        }


        
        public CAN(STPDevice device, byte zero_based_can_channel)
        {
            //-----------------------------------------------------------------
            // Connect channel
            //-----------------------------------------------------------------
            m_Device = device;
            this.Channel = m_Device.Channels[1]; // CAN channel
            STPError error = m_Channel.Connect();
            if (error != STPError.OK)
                throw new STPException(error);

            //-----------------------------------------------------------------
            // Initialize CAN
            //-----------------------------------------------------------------

            // Set interface channel ID (0 = CAN1, 1 = CAN2)
            m_Interface = zero_based_can_channel;
            // Devices other than Version1 number their interfaces from 1, so the zero-based index
            // 0 becomes 1 and index 1 becomes 2. Received frames are compared against this value.
            if (device.Version != STPVersion.Version1) m_Interface++; // +1 for CAN1, +2 for CAN2

            // Timeout
            m_Timeout = m_Device.STPTimeout;

            // Event handles of recv and send messages
            m_TxEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            m_RxEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        }


        /// <summary>
        /// Frees unmanaged resource (timers, events, ...)
        /// </summary>
        ~CAN()
        {
            // A finalizer must not throw, so every failure here is swallowed. The handles are
            // closed before Deactivate, which only clears the flag.
            try
            {
                // Dispose wait handles
                m_RxEvent.Close();
                m_TxEvent.Close();

                // Deinitialize CAN connection
                if (this.Active)
                    Deactivate();
            }
            catch { }
        }

        /// <summary>
        /// Sets the baudrate
        /// </summary>
        /// <param name="baudrate">New baudrate in Hz (ex. 500000 for 500 kHz)</param>
        /// <returns></returns>
        public STPError SetBaudrate(UInt32 baudrate)
        {
            // Setting 1 of this interface holds the baud rate. Any status other than OK is
            // reported as InvalidSetting.
            STPConfigStatus error = m_Channel.SetU32(baudrate, 1, m_Interface);
            if (error != STPConfigStatus.OK)
                return STPError.InvalidSetting;

            return STPError.OK;
        }

        /// <summary>
        /// Resets the receive queue.
        /// All left messages in the receive queue of the device will be deleted.
        /// </summary>
        /// <returns></returns>
        public STPError ResetRxConfig()
        {
            // Setting 15 of this interface is written as true to empty the device receive queue.
            STPConfigStatus error = m_Channel.SetBool(true, 15, m_Interface);
            if (error != STPConfigStatus.OK)
                return STPError.InvalidSetting;

            return STPError.OK;
        }

        /// <summary>
        /// Activates the sending and receiving of the CAN interface
        /// </summary>
        public STPError Activate()
        {
            // Check not already connected
            if (this.Active)
                return STPError.AlreadyConnected;

             // Setting 29 is addressed with the zero-based channel: the interface number minus
             // one after the increment other versions get, the interface itself on Version1.
             STPConfigStatus error = m_Channel.SetBool(true, 29, (m_Device.Version == STPVersion.Version1) ? m_Interface : (UInt32)m_Interface - 1);
            if (error != STPConfigStatus.OK)
                return STPError.InvalidSetting;

            this.Active = true;
            return STPError.OK;
        }

        public bool Active
        {
            get { return m_Active; }
            set { m_Active = value; }
        }

        /// <summary>
        /// Deactivates the sending and receiving of the CAN interface
        /// </summary>
        public STPError Deactivate()
        {
            // Check connection
            if (!Active)
                return STPError.NotConnected;
            
            // Only the local flag changes; nothing is sent to the device.
            this.Active = false;
            return STPError.OK;
        }

        /// <summary>
        /// Sends a collection of messages on the CAN bus
        /// </summary>
        /// <param name="messages">Collection of messages to send</param>
        /// <param name="timeout">Valid until transaction is acknowledged. If CAN_TIMEOUT then the default timeout is used.</param>
        /// <returns></returns>
        public STPError SendCanMessages(CANMessage[] messages, int timeout)
        {
            if (timeout == CAN_TIMEOUT)
                timeout = m_Timeout;

            //---------------------------------------------------------
            // Build the send frame
            //---------------------------------------------------------
            byte[] STP_send_buffer = new byte[256];
            // The buffer holds 256 bytes and each message takes 16, after a 1-byte service code.
            // Fifteen messages fill 241 bytes; more do not fit in one frame.
            if (messages.Length > 15)
                return STPError.TooMuchData;
            byte send_index = 0;

            // STP-Service = SEND_DATA_SIGNAL_TYPE
            STP_send_buffer[send_index++] = (byte)15;

            // Per message: 4-byte little-endian ID with bit 7 of the top byte as the extended
            // flag, 8 data bytes, channel, DLC and two 0xcc mode bytes.
            foreach (CANMessage t_Message in messages) // For each message...
            {
                // Clone t_Message.ID
                STP_send_buffer[send_index++] = (byte)(t_Message.ID & 0xFF);
                STP_send_buffer[send_index++] = (byte)((t_Message.ID >> 8) & 0xFF);
                STP_send_buffer[send_index++] = (byte)((t_Message.ID >> 16) & 0xFF);

                STP_send_buffer[send_index] = (byte)(((t_Message.ID >> 24) & 0xFF));
                if (t_Message.Ext)
                    STP_send_buffer[send_index] |= 0x80;

                send_index++;

                // Clone t_Message.m_ucData
                System.Buffer.BlockCopy(t_Message.Data, 0, STP_send_buffer, send_index, t_Message.DLC); // Copy t_Message.data to STP_send_buffer
                // The data slot is always 8 bytes wide whatever the DLC. A DLC above 8 would make
                // BlockCopy overwrite the fields that follow.
                send_index += 8; // t_Message.data always has 8 bytes

                // Set the interface
                STP_send_buffer[send_index] = t_Message.Channel;
                // Only Version2 shifts the message channel up by one here, while the constructor
                // shifts the interface for every non-Version1 device.
                if (m_Device.Version == STPVersion.Version2)
                    STP_send_buffer[send_index]++; // internal channel handling 0x01, 0x02 (+1)

                send_index++;
                
                // Set the dlc
                STP_send_buffer[send_index++] = t_Message.DLC;

                // For older firmwares => Mode = 0xcc = default
                STP_send_buffer[send_index++] = (byte)0xcc;
                STP_send_buffer[send_index++] = (byte)0xcc;
            }

            //---------------------------------------------------------
            // Send
            //---------------------------------------------------------
            STPFrame frame = new STPFrame(send_index, STPVersion.Version2, false);
            // The frame is always built as Version2, whatever version the device has.
            frame.SetData(STP_send_buffer, send_index);
            STPError error = m_Device.Send(m_Channel, frame, false);
            return error;
        }

        /// <summary>
        /// Sends one message on the CAN bus and blocks until the message is sent.
        /// </summary>
        /// <param name="msg">Message to send</param>
        /// <param name="timeout">Valid until transaction is acknowledged</param>
        /// <returns></returns>
        public STPError SendCanMsg(CANMessage msg, int timeout)
        {
            if (timeout == CAN_TIMEOUT)
                timeout = m_Timeout;

            // The DLC is capped silently here, so WaitTransmit must check it beforehand for its
            // TooMuchData exception to fire.
            if (msg.DLC > 8)
                msg.DLC = 8;

            // Send message
            STPError error = SendCanMessages(new CANMessage[] { msg }, timeout);

            // Until timeout or all messages sent...
            int channelOut;
            // Polls every 10 ms until the outgoing count is at most 1 or the budget runs out. A
            // 100 ms timeout gives at most 10 polls. The result of the send is returned either
            // way, and a poll timeout is not reported.
            if (timeout > 0)
            {
                for (int i = timeout; i > 0; i -= 10)
                {
                    int channelIn;
                    m_Device.GetChannelStatus(m_Channel, out channelIn, out channelOut);
                    if (channelOut <= 1) // End of transmission on CAN1 or CAN2
                        break;

                    System.Threading.Thread.Sleep(10);
                }
            }

            return error;
        }

        /// <summary>
        /// Sends one message on the CAN bus and blocks until the message is sent. If the CAN interface
        /// is not connected or there was a send error an exception will be thrown.
        /// </summary>
        /// <param name="msg">Message to send</param>
        public void WaitTransmit(CANMessage msg, int timeout)
        {
            // Check message length
            if (msg.DLC > 8)
                throw new STPException(STPError.TooMuchData);

            // Blocking call CAN messages and STP protocol handler
            STPError error = SendCanMsg(msg, timeout); 
            if (error != STPError.OK)
                throw new STPException(error);
        }

        /// <summary>
        /// Sends one message on the CAN bus and blocks until the message is sent. If the CAN interface
        /// is not connected or there was a send error an exception will be thrown.
        /// </summary>
        /// <param name="msg">Message to send</param>
        public void Transmit(CANMessage msg)
        {
            // CAN_TIMEOUT makes the wait use the device default timeout.
            WaitTransmit(msg, CAN_TIMEOUT);
        }

        /// <summary>
        /// Receives a message from the CAN bus.
        /// </summary>
        /// <param name="milliseconds">
        /// Timeout in milliseconds, if CAN_TIMEOUT then the default timeout is used</param>
        /// <returns>CAN message or null if the timeout expired</returns>
        public CANMessage WaitReceive(int milliseconds)
        {
            // Receive message
            bool ex = false;
            UInt32 id = 0;
            UInt32 time = 0;
            byte dlc = 0;
            byte[] buf = new byte[8];

            STPError error = RecieveMessage(ref id, ref buf, ref dlc, ref ex, ref time, milliseconds);

            // NoData, Timeout and NotConnected all give null, so callers cannot tell them apart.
            // Every other error throws.
            if (error == STPError.NoData) // no data ...
                return null; // ... => exit
            if (error == STPError.Timeout) // timeout ...
                return null; // ... => exit
            if (error == STPError.NotConnected) // not connected ...
                return null; // ... => exit
            if (error != STPError.OK) // Something went wrong...
                throw new STPException(error); // ... throw exception

            // Convert to CAN message
            CANMessage msg = new CANMessage();
            msg.ID = id;
            msg.Ext = ex;
            msg.DLC = dlc;
            msg.Time = time;

            // Copy bytes to CAN message
            msg.Data = new byte[msg.DLC];
            System.Buffer.BlockCopy(buf, 0, msg.Data, 0, dlc);

            return msg;
        }

        /// <summary>
        /// Receives a message on the CAN bus from the STP server. If the CAN interface is not connected or
        /// no data is available or the timeout expires then this method will return the STPError given by the STP server.
        /// In the case of success it is STPError.OK
        /// </summary>
        /// <param name="id">[out] On return it contains the ID of the received CAN message</param>
        /// <param name="data">[out] On return it contains the 8 Bytes of the received CAN message</param>
        /// <param name="dlc">[out] On return it contains the Data Length Code of the received CAN message</param>
        /// <param name="ext">[out] On return it it there the message is a standard or an extended one</param>
        /// <param name="timestamp">[out] On return it contains the timestamp of the received CAN message</param>
        /// <param name="timeout">
        /// [in] Timeout in milliseconds, if CAN_TIMEOUT then the default timeout of the board is used</param>
        /// <returns>STPServer error code. If everything is okay => STPServer.OK</returns>
        private STPError RecieveMessage(ref UInt32 id, ref byte[] data, ref byte dlc, ref bool ext, ref UInt32 timestamp, int timeout)
        {
            // Convert timeout in ms to ticks
            long ticks;
            // CAN_TIMEOUT selects the device default. Each retry below waits only for what is
            // left of the budget.
            if (timeout == CAN_TIMEOUT)
                timeout = m_Timeout;
            ticks = timeout * MS_TO_TICKS;

            byte[] recv_buff = new byte[64];    // Used to store the answer from the serial driver
            byte canchannel_in = 0;                  // Channel where the message was sent in.


            if (m_Device.Version == STPVersion.Version1)
            {
                // Frames for the other CAN interface are discarded and reading continues until one
                // carries this interface number.
                do
                {
                    int bufferLength = recv_buff.Length;
                    int len = 0;

                    long start = DateTime.Now.Ticks;
                    STPError error = m_Channel.RecvData(ref recv_buff, bufferLength, ref len, (int)(ticks / MS_TO_TICKS));

                    if (ticks > 0) // Reduce the timeout by the needed time....
                        ticks -= DateTime.Now.Ticks - start;

                    if (error != STPError.OK)
                        return error;


                    //---------------------------------------------
                    // Build the return
                    //---------------------------------------------
                    // Convert to CAN message
                    id = ((UInt32)(recv_buff[3])) << 24;
                    id += ((UInt32)(recv_buff[2])) << 16;
                    id += ((UInt32)(recv_buff[1])) << 8;
                    id += ((UInt32)(recv_buff[0])) << 0;

                    timestamp = ((UInt32)(recv_buff[7])) << 24;
                    timestamp += ((UInt32)(recv_buff[6])) << 16;
                    timestamp += ((UInt32)(recv_buff[5])) << 8;
                    timestamp += ((UInt32)(recv_buff[4])) << 0;

                    // First received timestamp after resetting the timestamp counter will be taken as a zero value.
                    if (bResetTimeStamp != false)
                    {
                        m_dwTimeStampOffset = timestamp;
                        bResetTimeStamp = false;
                    }

                    // Reduce timestamp by millisecond offset of the first message.
                    timestamp -= m_dwTimeStampOffset;

                    // Copy bytes to CAN message
                    System.Buffer.BlockCopy(recv_buff, 8, data, 0, 8);

                    canchannel_in = recv_buff[16];
                    // In this layout, a frame type byte of 4 marks an extended ID.
                    ext = (recv_buff[17] == 4);
                    dlc = recv_buff[18];
                }
                while (canchannel_in != m_Interface);
            }
            else
            {
                do
                {
                    int bufferLength = recv_buff.Length;
                    int len = 0;

                    long start = DateTime.Now.Ticks;
                    STPError error = STPError.OK;
                    if (m_Channel == null)
                        break;

                    error = m_Channel.RecvData(ref recv_buff, bufferLength, ref len, timeout);

                    if (timeout > 0) // Reduce the timeout by the needed time....
                        timeout -= (int)((DateTime.Now.Ticks - start) / MS_TO_TICKS);

                    if (error != STPError.OK)
                        return error;

                    // A control frame (0x82) is a configuration reply, not a CAN message, so it is
                    // skipped and reading goes on.
                    if (recv_buff[0] == 0x82)
                        continue;

                    //---------------------------------------------
                    // Build the return
                    //---------------------------------------------
                    // Convert to CAN message
                    id = ((UInt32)(recv_buff[6])) << 24;
                    id += ((UInt32)(recv_buff[5])) << 16;
                    id += ((UInt32)(recv_buff[4])) << 8;
                    id += ((UInt32)(recv_buff[3])) << 0;


                    // First received timestamp after resetting the timestamp counter will be taken as a zero value.
                    if (bResetTimeStamp != false)
                    {
                        m_dwTimeStampOffset = (UInt32)(DateTime.Now.Ticks / MS_TO_TICKS);
                        bResetTimeStamp = false;
                    }

                    // The host clock in milliseconds, the unit Version1 frames carry.
                    timestamp = ((UInt32)(DateTime.Now.Ticks / MS_TO_TICKS)) - m_dwTimeStampOffset;

                    // Copy bytes to CAN message
                    System.Buffer.BlockCopy(recv_buff, 7, data, 0, 8);

                    canchannel_in = recv_buff[15];
                    ext = false;
                    // The top bit of the ID marks an extended frame and is cleared before the ID
                    // is returned.
                    if ((id & 0x80000000) == 0x80000000)
                        ext = true;
                    id &= 0x7FFFFFFF;
                    dlc = recv_buff[16];
                }
                while (canchannel_in != m_Interface);
            }

            return STPError.OK;
        }
    }
}
