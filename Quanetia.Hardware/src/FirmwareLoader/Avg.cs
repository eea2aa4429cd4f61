/*
 * Patches a decoded firmware image. Process writes SerialNumber at SerialNumberAddress and
 * Configuration at ConfigAddress (0x1F8 by default) as 32-bit little-endian words, and always
 * returns true.
 */
using Quanetia.Hardware.Intel;

namespace Quanetia.Hardware.FirmwareLoader
{
    public class Avg : Default
    {
        protected uint configuration;
        public uint Configuration 
        {
            get { return this.configuration; }
            set { this.configuration = value; }
        }

        protected uint configAddress = 0x1F8;
        public uint ConfigAddress
        {
            get { return this.configAddress; }
            set { this.configAddress = value; }
        }

        public override bool Process(HexDecoder decoder)
        {
            decoder.SetValue(SerialNumberAddress, SerialNumber);
            decoder.SetValue(ConfigAddress, Configuration);

            return true;
        }
    }
}
