/*
 * Declares STP device and session event delegates and a session argument whose message is fixed at
 * construction.
 */
using System;

namespace Quanetia.Hardware.Protocols.STP
{
    public delegate void STPDeviceEventHandler(object o, STPDeviceEventArgs e);

    public delegate void STPSessionEventHandler(object o, STPSessionEventArgs e);

    /// <summary>
    /// Session event, with the driver's message where there is one.
    /// </summary>
    public class STPSessionEventArgs : EventArgs
    {
        /// <summary>
        /// Empty unless the message constructor ran; that constructor stores its argument as given,
        /// null included.
        /// </summary>
        private readonly string message = "";

        public STPSessionEventArgs()
        {
        }

        public STPSessionEventArgs(string message)
        {
            this.message = message;
        }

        public string Message
        {
            get { return message; }
        }
    }
}
