/*
 * Holds a list of STP channels together with a component ID and a lock flag. The holder counts as
 * active only when the list has at least one entry.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Quanetia.Hardware.Protocols.STP
{
    /// <summary>
    /// Store all AVG Channel Data
    /// </summary>
    public class STPChannelHolder
    {
        /// <summary>
        /// Only stored and returned through Locked; nothing in this class checks it before the list
        /// is read or replaced.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool bLocked;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private STPComponentID m_AvgChannel;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<STPChannel> m_channelList; 

        /// <summary>
        /// Constructor
        /// </summary>
        public STPChannelHolder()
        {
            bLocked = false;
            m_channelList = new List<STPChannel>();
        }

        public bool Locked
        {
            get { return bLocked; }
            set { bLocked = value; }
        }

        public int ChannelCount
        {
            get { return m_channelList.Count; }
        }

        public bool Active
        {
            get 
            {
                if (m_channelList.Count > 0) return true;
                  return false; 
            }
        }

        public STPComponentID ChannelAVG
        {
            get { return m_AvgChannel; }
            set { m_AvgChannel = value; }
        }

        public List<STPChannel> Channels
        {
            // Returns the live list, so channels that callers add show up at once in ChannelCount
            // and Active. If null is assigned, both of those throw when read.
            get { return m_channelList; }
            set { m_channelList = value; }
        }


    }
}
