/*
 * Represents one logical channel to an STP device. It opens and closes the channel through the
 * device's management channel, keeps thread-safe first-in first-out queues of outgoing and
 * received frames, polls the device for incoming data, and sends SET configuration requests and
 * waits for their replies. Connect must succeed before frames can be queued, because both Add
 * methods refuse frames while Active is false, and setting Active false empties both queues.
 * Configuration requests take the device's management lock, so requests made through them on
 * channels of one device run one at a time. Each reply is matched by resetting ReceiveEvent before
 * sending and taking the oldest queued frame once the event is signaled.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

namespace Quanetia.Hardware.Protocols.STP
{
    /// <summary>
    /// Provides a way to send and retrieve data to/from STP enabled devices.
    /// </summary>
	public class STPChannel
	{
        #region Package Constants
        /// <summary>
        /// DateTime ticks are 100 ns, so one millisecond is 10,000 ticks; a 250 ms timeout becomes
        /// 2,500,000 ticks in RecvData.
        /// </summary>
        private const long MS_TO_TICKS = 10000;
        #endregion

        #region Local Variables
        /// <summary>
        /// Device that carries this channel; Connect, Disconnect, RecvData and the SET requests all
        /// go through it, and the first three return InvalidDevice while it is null.
        /// </summary>
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
		STPDevice m_Device;
        /// <summary>
        /// Backing field for Active; the Add queue methods refuse frames while it is false.
        /// </summary>
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        bool _active;
        /// <summary>
        /// Capacity of each queue: with 1024 frames queued, the next Add call returns FIFOFull and
        /// that frame is not stored.
        /// </summary>
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private const uint MAX_QUEUE_SIZE = 1024;

        /// <summary>
        /// Manual-reset, so once set it stays signaled until Reset; SetSendReceive resets it before
        /// each request so an old signal is not read as the reply.
        /// </summary>
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private EventWaitHandle m_hRecEvent;
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private EventWaitHandle m_hSentEvent;
        /// <summary>
        /// Destination component ID, sent after the command byte in Connect and Disconnect and
        /// written into the channel byte of each SET request.
        /// </summary>
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        STPComponentID m_ID;
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        bool m_Locked;
        /// <summary>
        /// When false, RecvData returns NotSupported without touching the device.
        /// </summary>
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        bool m_Data;
        /// <summary>
        /// Set to true by SetSendReceive before each request; otherwise changed only through the
        /// ExpectReply property.
        /// </summary>
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        bool m_ExpectReply;

        /// <summary>
        /// Both queues are first-in first-out: Add appends at the end and Get removes index 0, each
        /// queue under its own lock object.
        /// </summary>
        private List<STPFrame> m_rxQueue = new List<STPFrame>();
        private List<STPFrame> m_txQueue = new List<STPFrame>();
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private object txCriticalSection = new object();
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private object rxCriticalSection = new object();
        /// <summary>
        /// Holds a copy of the payload of the last reply read by SetSendReceive, exposed through
        /// ReceiveFrame.
        /// </summary>
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        private STPManagementFrameBuilder m_RxFrame = new STPManagementFrameBuilder();
        #endregion

        #region Constructor
        /// <summary>
        /// Leaves the device unset and Data false, so RecvData returns NotSupported and Connect and
        /// Disconnect return InvalidDevice.
        /// </summary>
        public STPChannel()
		{
            m_ExpectReply = false;
            m_hRecEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            m_hSentEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
		}

		/// <summary>
		/// Creates a channel for the Avg component with Data false, so RecvData on it returns
		/// NotSupported until Data is set.
		/// </summary>
		public STPChannel( STPDevice device )
		{
			m_Device = device;
			m_ID = STPComponentID.Avg;						// "0"
			m_Locked = false;
			_active = false;
			m_Data = false;
            m_ExpectReply = false;
            m_hRecEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            m_hSentEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
		}

		/// <summary>
		/// Data channel for the given component; it stays inactive until Connect succeeds.
		/// </summary>
		public STPChannel( STPDevice device, STPComponentID id )
		{
			m_Device = device;
			m_ID = id;
			m_Locked = false;
			_active = false;
			m_Data = true;
            m_ExpectReply = false;
            m_hRecEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            m_hSentEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
		}

		public STPChannel( STPDevice device, int id )
		{
			m_Device = device;
			// Casting through byte keeps only the low eight bits, so an id of 0x105 selects
			// component 5.
			m_ID = (STPComponentID)( (byte)id );
			m_Locked = false;
			_active = false;
			m_Data = true;
            m_ExpectReply = false;
            m_hRecEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            m_hSentEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
		}

		/// <summary>
		/// Same as the int constructor, but lets the caller choose whether RecvData is allowed.
		/// </summary>
		public STPChannel( STPDevice device, int id, bool datachannel )
		{
			m_Device = device;
			m_ID = (STPComponentID)( (byte)id );
			m_Locked = false;
			_active = false;
			m_Data = datachannel;
            m_ExpectReply = false;
            m_hRecEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            m_hSentEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
		}

		/// <summary>
		/// Empties both queues and closes both wait handles when the channel is finalized.
		/// </summary>
		~STPChannel()
		{
			ClearTxQueue();
			ClearRxQueue();
            ReceiveEvent.Close();
            this.ReceiveEvent = null;
            SentEvent.Close();
            this.SentEvent = null;
		}
        #endregion

        #region General Methods
        public bool ExpectReply
        {
            get { return m_ExpectReply; }
            set { m_ExpectReply = value; }
        }

        /// <summary>
        /// The builder's contents are overwritten by each SetSendReceive reply, so read it before
        /// the next request on this channel.
        /// </summary>
        public STPManagementFrameBuilder ReceiveFrame
        {
            get { return m_RxFrame; }
        }

        /// <summary>
        /// Connect and establish communication with STP device.
        /// Use STPError.OK to check that STP device is connected.
        /// </summary>
        /// <returns>status</returns>
        public STPError Connect( )
        {
            if ( m_Device == null )
                return STPError.InvalidDevice;

            // Reset before sending so that a signal left from an earlier management exchange is
            // not taken as the reply to this one.
            m_Device.ManagementChannelEvent.Reset();

            // Sends a two-byte command, the command byte followed by this channel's ID, on the
            // device's management channel.
            m_Device.SendStp( m_Device.ManagementChannel, new byte[] { 0x03, (byte)m_ID } );

            // Waits up to ChannelCreateTimeout milliseconds for the device to signal the
            // management reply.
            if ( !m_Device.ManagementChannelEvent.WaitOne( (int)m_Device.ChannelCreateTimeout ) )
                return STPError.Timeout;

			// Reads the reply into a 12-byte buffer; any error from the read is returned and the
			// channel stays inactive.
			byte[] temp = new byte[12];
			STPError err = m_Device.RecvStp( m_Device.ManagementChannel, ref temp );
			if ( err != STPError.OK )
				return err;

            // Only now may frames be queued, since AddToTxQueue and AddToRxQueue return
            // NotConnected while Active is false.
            Active = true;

            return STPError.OK;
        }

        /// <summary>
        /// Disconnect and stop communication with STP device.
        /// Use STPError.OK to check that STP device is disconnected.
        /// </summary>
        /// <returns>status</returns>
        public STPError Disconnect( )
        {
            if ( m_Device == null )
                return STPError.InvalidDevice;

            m_Device.ManagementChannelEvent.Reset();

            // Same exchange as Connect, with a different command byte.
            m_Device.SendStp( m_Device.ManagementChannel, new byte[] { 0x04, (byte)m_ID } );
            if ( !m_Device.ManagementChannelEvent.WaitOne( (int)m_Device.ChannelCreateTimeout ) )
                return STPError.Timeout;

			byte[] temp = new byte[12];
			STPError err = m_Device.RecvStp( m_Device.ManagementChannel, ref temp );
			if ( err != STPError.OK )
				return err;

            // Clearing Active also empties both queues, dropping any frames not yet read.
            Active = false;

            return STPError.OK;
        }

        /// <summary>
        /// Enable or Disable the channel for messaging.
        /// </summary>
        public bool Data
        {
            get { return m_Data; }
            set { m_Data = value; }
        }
        /// <summary>
        /// Gets or sets channel locking
        /// </summary>
        public bool Locked
        {
            get { return m_Locked; }
            set { m_Locked = value; }
        }
        /// <summary>
        /// Gets or sets the destination channel ID
        /// </summary>
        public STPComponentID ID
        {
            get { return m_ID; }
            set { m_ID = value; }
        }

        #region Data Queues
        public STPError AddToTxQueue( STPFrame txFrame )
        {
            STPError status = STPError.OK;

            // Checked before taking the lock, so a disconnected channel rejects frames without
            // waiting on other queue users.
            if ( !Active )
                return STPError.NotConnected;

            lock ( txCriticalSection )
            {
                // A count below 1024 accepts the frame; at 1024 the queue is left unchanged and
                // FIFOFull is returned.
                if ( m_txQueue.Count < MAX_QUEUE_SIZE )
                {
                    m_txQueue.Add( txFrame );
                }
                else
                    status = STPError.FIFOFull;
            }

            return status;
        }

        public bool GetFromTxQueue( out STPFrame txFrame )
        {
            bool status = false;
            txFrame = null;

            // The lock statement acquires the mutual-exclusion lock for a given object, 	
            // executes a statement block, and then releases the lock.  This prevents
            // other threads within the current application domain from accessing....
            // <http://www.dotnet247.com/247reference/msgs/14/70090.aspx>
            lock ( txCriticalSection )
            {
                // Removing from the front gives the oldest frame first; an empty queue returns
                // false with txFrame null.
                if ( m_txQueue.Count > 0 )
                {
                    txFrame = m_txQueue[0];
                    m_txQueue.RemoveAt( 0 );
                    status = true;
                }
            }

            return status;
        }

        public STPError AddToRxQueue( STPFrame rxFrame )
        {
            STPError err = STPError.OK;

            // Received frames are refused with NotConnected once the channel is inactive.
            if ( !Active )
                return STPError.NotConnected;

            lock ( rxCriticalSection )
            {
                if ( m_rxQueue.Count < MAX_QUEUE_SIZE )
                {
                    m_rxQueue.Add( rxFrame );
                }
                else
                    err = STPError.FIFOFull;					// rxQueue has enough data streams to process	
            }

            return err;
        }

        public bool GetFromRxQueue( out STPFrame rxFrame )
        {
            bool status = false;
            rxFrame = null;

            lock ( rxCriticalSection )
            {
                if ( m_rxQueue.Count > 0 )
                {
                    rxFrame = m_rxQueue[0];
                    m_rxQueue.RemoveAt( 0 );
                    status = true;
                }
            }

            return status;
        }

        /// <summary>
        /// The oldest received frame, left in the queue; null when the queue is empty.
        /// </summary>
        public STPFrame PeekRxQueue()
        {
            lock ( rxCriticalSection )
            {
                return ( m_rxQueue.Count > 0 ) ? m_rxQueue[0] : null;
            }
        }

        /// <summary>
        /// Always returns true; it takes the same lock as the other transmit queue methods, so a
        /// clear does not interleave with an add or remove.
        /// </summary>
        public bool ClearTxQueue()
        {
            lock ( txCriticalSection )
            {
                m_txQueue.Clear();
            }
            return true;
        }

        public bool ClearRxQueue()
        {
            lock ( rxCriticalSection )
            {
                m_rxQueue.Clear();
            }
            return true;
        }

        /// <summary>
        /// GetRxBufferSize and GetRxQueueSize return the same count, as do the two transmit
        /// counters.
        /// </summary>
        public int GetRxBufferSize()
        {
            return m_rxQueue.Count;
        }

        public int GetTxBufferSize()
        {
            return m_txQueue.Count;
        }

        public int GetTxQueueSize()
        {
            return m_txQueue.Count;
        }

        public int GetRxQueueSize()
        {
            return m_rxQueue.Count;
        }
        #endregion

        #region STPChannel Management

        public bool Active
        {
            get { return _active; }
            set
            {
                // Setting true when already true changes nothing.
                if ( _active && value )
                    return;

                // Activating only sets the flag; the queues keep whatever they hold.
                if ( value )
                {
                    _active = true;

                    return;
                }

                // Any false assignment, even on an already inactive channel, empties both queues.
                _active = false;
                ClearTxQueue();
                ClearRxQueue();
            }
        }

        /// <summary>
        /// SetSendReceive resets this handle, sends, then waits on it, and that wait succeeds only
        /// after the handle is set.
        /// </summary>
        public EventWaitHandle ReceiveEvent
        {
            get { return m_hRecEvent; }
            set { m_hRecEvent = value; }
        }

        public EventWaitHandle SentEvent
        {
            get { return m_hSentEvent; }
            set { m_hSentEvent = value; }
        }
        #endregion
        
        #endregion

        #region Data Transfer
        /// <summary>
        /// Receive data from the device on this channel.  A timeout of 0 reads once,
        /// otherwise the channel is polled until data arrives or the timeout (ms) expires.
        /// </summary>
        public STPError RecvData( ref byte[] data, int dwDataBufferLength, ref int dwRecvLength, int _timeout )
        {
            // Starts as Timeout, so if the loop never runs, as with a negative timeout whose
            // expiry is already past, Timeout is returned.
            STPError err = STPError.Timeout;

            if ( !this.Data )
                return STPError.NotSupported;

            if ( m_Device == null )
                return STPError.InvalidDevice;

            // length carries the buffer size into RecvStp and the received byte count back out.
            int length = dwDataBufferLength;

            // A zero timeout reads once and returns the device's result as is, copying length to
            // dwRecvLength whatever that result is.
            if ( _timeout == 0 )
            {
                err = m_Device.RecvStp( this, ref length, ref data );
                dwRecvLength = length;
                return err;
            }

            // For a _timeout of 100, expires is now plus 1,000,000 ticks, which allows about
            // twenty 5 ms polls.
            long expires = DateTime.Now.Ticks + _timeout * MS_TO_TICKS;
            while ( DateTime.Now.Ticks < expires )
            {
                err = m_Device.RecvStp( this, ref length, ref data );
                if ( err == STPError.OK )
                {
                    dwRecvLength = length;
                    return err;
                }

                // NoData means try again; any other error ends the wait at once and is returned.
                if ( err != STPError.NoData )
                    return err;

                // Sleeps 5 ms between polls; if time runs out, the last NoData result is returned.
                Thread.Sleep( 5 );
            }

            return err;
        }
        #endregion

        #region STP Configuration and Management Commands

		/// <summary>
		/// Sends a SET request carrying a boolean parameter and returns the device's status, or
		/// E_CFG_RSP_NO_RESPONSE when no reply arrives within STPTimeout.
		/// </summary>
		public STPConfigStatus SetBool( bool boVal, ushort u16ParamId, uint u32ParamIndex )
		{
			STPConfigStatus rc = STPConfigStatus.E_CFG_RSP_STAT_OK;

			if ( this == null )
				return STPConfigStatus.E_CFG_RSP_RANGE_ERR;

			// Takes the device's management lock, so requests through SetBool and SetU32 on
			// channels of one device run one at a time.
			lock ( m_Device.ManagementCriticalSection )
			{
				STPManagementFrameBuilder fb = new STPManagementFrameBuilder();
				fb.ChannelID = m_ID;
				fb.RequestID = STPManagementRequest.SET;
                fb.ParameterType = STPManagementParameterType.BOOL;
				fb.ParameterID = u16ParamId;
				fb.ParameterIndex = u32ParamIndex;
				fb.SetBool( boVal );

				// The builder's length is 16 bytes, so the Version2 control frame is 3 header
				// bytes, 16 payload bytes and 1 checksum byte, 20 in all; SetData copies the
				// payload and updates the checksum.
				STPFrame txframe = new STPFrame( fb.DataLength, STPVersion.Version2, true );
				txframe.SetData( fb );
				rc = SetSendReceive( ref txframe );
			}

			return rc;
		}

		/// <summary>
		/// Same as SetBool, with a 32-bit value stored little-endian in payload bytes 12 to 15, so
		/// 0x12345678 is sent as 78 56 34 12.
		/// </summary>
		public STPConfigStatus SetU32( uint u32Val, ushort u16ParamId, uint u32ParamIndex )
		{
			STPConfigStatus rc = STPConfigStatus.E_CFG_RSP_STAT_OK;

			if ( this == null )
				return STPConfigStatus.E_CFG_RSP_RANGE_ERR;

			lock ( m_Device.ManagementCriticalSection )
			{
				STPManagementFrameBuilder fb = new STPManagementFrameBuilder();
                fb.RequestID = STPManagementRequest.SET;
                fb.ChannelID = m_ID;
				fb.ParameterType = STPManagementParameterType.UINT32;
				fb.ParameterID = u16ParamId;
				fb.ParameterIndex = u32ParamIndex;
				fb.SetU32( u32Val );
                
				STPFrame txframe = new STPFrame( fb.DataLength, STPVersion.Version2, true );
				txframe.SetData( fb );
				rc = SetSendReceive( ref txframe );
			}

			return rc;
		}

        #endregion
		
        #region Support Functions
        /// <summary>
        /// Sends a prepared control frame and returns the status byte of the oldest frame in the
        /// receive queue, or E_CFG_RSP_NO_RESPONSE if ReceiveEvent is not set within the device's
        /// STPTimeout.
        /// </summary>
        private STPConfigStatus SetSendReceive( ref STPFrame txframe )
        {
            STPConfigStatus rc = STPConfigStatus.E_CFG_RSP_STAT_OK;

            // Marks the channel as awaiting a reply before the frame goes out.
            m_ExpectReply = true;

            // Resets the event before sending, so that a signal left by frames received earlier
            // is not taken as this request's reply. Control frames still queued are replies that
            // came after their request timed out, so they are dropped; data frames stay.
            this.ReceiveEvent.Reset();
            lock ( rxCriticalSection )
            {
                m_rxQueue.RemoveAll( frame => frame.Control );
            }

            // Send & Receive reply

            m_Device.Send( this, txframe, true );

            // Wait for data to become available in receive queue
            if ( this.ReceiveEvent.WaitOne( (int)m_Device.STPTimeout ) )
            {
                STPFrame rxFrame = null;
                this.GetFromRxQueue( out rxFrame );								// retrieve frame in receive queue

                // Copies the payload, skipping the 3 header bytes, into m_RxFrame; its second byte
                // is the status returned as STPConfigStatus.
                m_RxFrame.CopyFrom( rxFrame );
                rc = (STPConfigStatus)m_RxFrame.Status;
            }
            else
                rc = STPConfigStatus.E_CFG_RSP_NO_RESPONSE;

            return rc;
        }
		#endregion
    }


}
