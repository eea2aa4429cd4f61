using Quanetia.Hardware.Intel;
using Quanetia.Hardware.Programming;

namespace Quanetia.Hardware.FirmwareLoader
{
    /// <summary>
    /// Base of the firmware loaders: it is told when the unit has been opened and patches the
    /// image before it is flashed.
    /// </summary>
    public class Default
    {
        protected uint serialNumber;
        public uint SerialNumber
        {
            get { return this.serialNumber; }
            set { this.serialNumber = value; }
        }

        /// <summary>
        /// The serial number sits just below the configuration word (0x1F8) and the code-protect
        /// word (0x1FC).
        /// </summary>
        protected uint serialNumberAddress = 0x1F4;
        public uint SerialNumberAddress
        {
            get { return this.serialNumberAddress; }
            set { this.serialNumberAddress = value; }
        }

        /// <summary>
        /// Called once the unit is open, before Process; derived loaders may query the device here.
        /// </summary>
        public virtual void DeviceOpened(LPC2xxx device)
        {
        }

        /// <summary>
        /// Patches the serial number into the image, little-endian.
        /// </summary>
        public virtual bool Process(HexDecoder decoder)
        {
            decoder.SetValue(SerialNumberAddress, SerialNumber);
            return true;
        }
    }
}
