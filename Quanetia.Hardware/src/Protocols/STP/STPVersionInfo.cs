using System;
using System.Diagnostics;

namespace Quanetia.Hardware.Protocols.STP
{
    /// <summary>
    /// Hold AVG Version info
    /// </summary>
    public class STPVersionInfo
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string m_FirmwareVersion = "";

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string m_HardwareSerialNumber;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string m_FirmwareVariantName;

        /// <summary>
        /// Gets the Firmware Version.
        /// </summary>
        public string FirmwareVersion
        {
            get { return m_FirmwareVersion; }
        }

        /// <summary>
        /// Gets the Hardware Serial Number.
        /// </summary>
        public string HardwareSerialNumber
        {
            get { return m_HardwareSerialNumber; }
        }

        /// <summary>
        /// Gets the Firmware Variant Name.
        /// </summary>
        public string FirmwareVariantName
        {
            get { return m_FirmwareVariantName; }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public STPVersionInfo()
        {
            Clear();
        }

        /// <summary>
        /// Clears the properties.
        /// </summary>
        public void Clear( )
        {
            // Every field reads "Unknown" until its parse succeeds, so callers never see null
            // after construction.
            m_FirmwareVersion = "Unknown";
            m_HardwareSerialNumber = "Unknown";
            m_FirmwareVariantName = "Unknown";

        }

        /// <summary>
        /// Parse Firmware Version.
        /// </summary>
        /// <param name="rxdata"></param>
        /// <returns></returns>
        public STPError ParseFirmwareVersion(ref byte[] rxdata)
        {
            // Byte 1 must be zero (channel 0); this is checked before the length, so a buffer
            // shorter than 2 bytes throws instead of returning BufferToSmall.
            if (rxdata[1] != 0)
            {
                return STPError.InvalidChannel;
            }
            else if (rxdata.Length < 11)
            {
                return STPError.BufferToSmall;
            }

            // Major
            uint tmp = (uint)rxdata[3] << 8;
            tmp |= rxdata[4];
            m_FirmwareVersion = tmp.ToString() + ".";

            // Minor
            tmp = (uint)rxdata[5] << 8;
            tmp |= rxdata[6];
            m_FirmwareVersion = m_FirmwareVersion + tmp.ToString() + ".";

            // Retro
            tmp = (uint)rxdata[7] << 8;
            tmp |= rxdata[8];
            m_FirmwareVersion = m_FirmwareVersion + tmp.ToString() + ".";

            // Build
            tmp = (uint)rxdata[9] << 8;
            tmp |= rxdata[10];
            m_FirmwareVersion = m_FirmwareVersion + tmp.ToString();

            return STPError.OK;
        }

        /// <summary>
        /// Parse Hardware Serial Number.
        /// </summary>
        /// <param name="rxdata"></param>
        /// <returns></returns>
        public STPError ParseHardwareSerialNumber(ref byte[] rxdata)
        {// Check 
            // The channel byte is read before the length check, so a buffer shorter than 2 bytes
            // throws.
            if (rxdata[1] != 0)
            {
                return STPError.InvalidChannel;
            }
            else if (rxdata.Length < 7)
            {
                return STPError.BufferToSmall;
            }

            // Convert the 4 Bytes to 8 Serial Number
            m_HardwareSerialNumber = "";
            // Bytes 3 to 6 are read as packed BCD, two digits per byte; 0x00 0x12 0x34 0x56 gives
            // "00123456".
            for (int i = 3; i < 7; i++)
            {
                m_HardwareSerialNumber = m_HardwareSerialNumber + ((uint)(rxdata[i] & 0xF0) >> 4);
                m_HardwareSerialNumber = m_HardwareSerialNumber + (uint)(rxdata[i] & 0x0F);
            }
            // Leading zeros are dropped, so "00123456" becomes "123456" and an all-zero serial
            // becomes an empty string.
            m_HardwareSerialNumber = m_HardwareSerialNumber.TrimStart('0');
            return STPError.OK;
        }

        /// <summary>
        /// Parse Firmware Variant Name.
        /// </summary>
        /// <param name="rxdata"></param>
        /// <returns></returns>
        public STPError ParseFirmwareVariantName(ref byte[] rxdata)
        {
            // Check 
            if (rxdata[1] != 0)
            {
                return STPError.InvalidChannel;
            }
            else if (rxdata.Length < rxdata[2] + 3)
            {
                return STPError.BufferToSmall;
            }

            m_FirmwareVariantName = "";
            // The payload starts at byte 3. A Version2 length counts the checksum after it, so
            // with length 5 bytes 3 to 6 are read; a Version1 length of 5 reads bytes 3 to 7.
            int end = rxdata[2] + (((rxdata[0] & 0x7F) == (byte)STPVersion.Version1) ? 3 : 2);
            for (int i = 3; i < end; i++)
            {
                // Zero bytes are skipped rather than ending the string, so padding anywhere is
                // dropped.
                if (rxdata[i] != 0)
                {
                    // Each byte maps straight to a char, so only single-byte text comes through
                    // unchanged.
                    m_FirmwareVariantName = m_FirmwareVariantName + (char)rxdata[i];
                }
            }

            return STPError.OK;
        }
    }
}
