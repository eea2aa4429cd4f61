/*
 * A firmware-loader step that writes the serial number and a configuration word into the decoder
 * at their addresses when Process runs, then reports success.
 */
using Quanetia.Hardware.Intel ;

namespace Quanetia.Hardware.FirmwareLoader
{
    public class HandyCAN3 : Default
    {
        protected uint configAddress = 0x1F8 ;
        protected uint configuration;

        public uint Configuration
        {
            get { return configuration; }
            set { configuration = value; }
        }

        public uint ConfigAddress
        {
            get { return configAddress;  }
            set { configAddress = value; }
        }

        public override bool Process(HexDecoder decoder)
        {
            decoder.SetValue(SerialNumberAddress, SerialNumber) ;
            // Configuration is 0 unless it was set before Process is called.
            decoder.SetValue(ConfigAddress, Configuration);
            return true;
        }

    }


}
