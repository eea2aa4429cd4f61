/*
 * Groups a list of management channels with a lock flag. Channels returns the live list, so
 * callers add and remove channels directly, and ChannelCount follows those changes. Locked is only
 * stored; nothing in the class checks it before the list changes.
 */
namespace Quanetia.Hardware.Protocols.STP
{
    using System.Collections.Generic;
    using System.Diagnostics;

    public class STPManagementChannelHolder
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private STPComponentID m_AvgChannel;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<STPManagementChannel> m_channelList;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool bLocked;

        public STPManagementChannelHolder()
        {
            this.bLocked = false;
            // Created in the constructor, so Channels and ChannelCount never see null.
            this.m_channelList = new List<STPManagementChannel>();
        }

        private bool IsActive()
        {
            return (this.m_channelList.Count > 0);
        }

        public List<STPManagementChannel> Channels
        {
            get
            {
                return this.m_channelList;
            }
        }

        public STPComponentID ChannelAVG
        {
            get
            {
                return this.m_AvgChannel;
            }
        }

        public int ChannelCount
        {
            get
            {
                return this.m_channelList.Count;
            }
        }

        public bool Locked
        {
            get
            {
                return this.bLocked;
            }
            set
            {
                this.bLocked = value;
            }
        }
    }
}
