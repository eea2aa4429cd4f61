/*
 * Records a CAN bus status with a timestamp; a new instance starts as BusOn at time 0, and both
 * values can be overwritten through their properties.
 */
namespace Quanetia.Hardware.Protocols.STP
{
    using System.Diagnostics;

    public class STPCANStatus
    {
        /// <summary>
        /// The attributes hide the fields from the debugger's variable view; the properties show
        /// the same values.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private STPCANBusStatus status;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private uint timeStamp;

        public STPCANStatus()
        {
            this.status = STPCANBusStatus.BusOn;
            this.timeStamp = 0;
        }

        public STPCANBusStatus Status
        {
            get
            {
                return this.status;
            }
            set
            {
                this.status = value;
            }
        }

        public uint TimeStamp
        {
            get
            {
                return this.timeStamp;
            }
            set
            {
                this.timeStamp = value;
            }
        }
    }
}
