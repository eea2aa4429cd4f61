/*
 * Keeps a list of management notifications from an STP device and hands them out oldest first
 * through GetNotification, which copies each message into a caller's buffer. The class holds its
 * own device and channel ID fields, separate from the base channel's, and the list is public
 * through ManagementNotifyQueue, so other code can fill it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Quanetia.Hardware.Protocols.STP
{
    /// <summary>
    /// Management channel that holds the notifications received from an STP device.
    /// </summary>
    public class STPManagementChannel : STPChannel
    {
        #region Local Variables
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        STPComponentID m_ChannelID;
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        STPDevice m_Device;
        [DebuggerBrowsable( DebuggerBrowsableState.Never )]
        List<STPManagementFrameBuilder> m_ManagementNotifyQueue;
        #endregion

        #region Constructor
        public STPManagementChannel( STPDevice device )
        {
            m_ManagementNotifyQueue = new List<STPManagementFrameBuilder>();
            m_Device = device;
            m_ChannelID = STPComponentID.Avg;
        }

        public STPManagementChannel( STPDevice device, STPComponentID channelid )
        {
            m_ManagementNotifyQueue = new List<STPManagementFrameBuilder>();
            m_Device = device;
            m_ChannelID = channelid;
        }

        ~STPManagementChannel()
        {
            m_ManagementNotifyQueue.Clear();
        }
        #endregion

        public List<STPManagementFrameBuilder> ManagementNotifyQueue
        {
            get { return m_ManagementNotifyQueue; }
            set { m_ManagementNotifyQueue = value; }
        }

        /// <summary>
        /// Takes the oldest notification from the queue and copies its message into the supplied buffer.
        /// </summary>
        public STPError GetNotification( byte[] message, ushort BufferLength, ref byte messageLength, ref byte priority )
        {
            if ( m_ManagementNotifyQueue.Count == 0 )
                return STPError.NoData;

            // Priority comes from the notification's status byte and the length from payload byte
            // 12, and both are written before the size check.
            priority = m_ManagementNotifyQueue[0].Status;
            byte[] notification = m_ManagementNotifyQueue[0].GetU8Array( ref messageLength );

            // A message longer than BufferLength, say 20 bytes for a 16-byte buffer, returns
            // BufferToSmall and leaves the notification queued for a retry with a bigger buffer.
            if ( messageLength > BufferLength )
                return STPError.BufferToSmall;

            notification.CopyTo( message, 0 );
            m_ManagementNotifyQueue.RemoveAt( 0 );

            return STPError.OK;
        }
    }
}
