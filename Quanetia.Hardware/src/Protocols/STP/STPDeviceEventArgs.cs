using System;

namespace Quanetia.Hardware.Protocols.STP
{
    /// <summary>
    /// Custom event arguments for device events
    /// </summary>
    public class STPDeviceEventArgs : EventArgs
    {
        /// <summary>
        /// Carries no data; subscribers learn only that a device event occurred.
        /// </summary>
        public STPDeviceEventArgs()
        {
        }
    }
}
