using System;

using Quanetia.Hardware.Enums;

namespace Quanetia.Hardware.Data
{
    /// <summary>
    /// Represents the identity information reported by the device.
    /// </summary>
    public class AVGDeviceInfo
    {
        private bool validData;
        private string description = "";
        private string serialNumber = "";
        private string uniqueID = "";
        private ProtocolTypes protocolType;
        private string firmwareVersion = "";
        private string firmwareName = "";
        private string hardwareRevision = "";
        private string vehicleVoltage = "";

        /// <summary>
        /// Create a new device info.
        /// </summary>
        public AVGDeviceInfo(string deviceinfo)
        {
            Parse(deviceinfo);

            
        }   // constructor


        /// <summary>
        /// Clear this object.
        /// </summary>
        public void Clear()
        {
            validData = false;
            this.Description = "N/A"; 
            this.SerialNumber = "N/A"; 
            this.UniqueID = "N/A";
            this.ProtocolType = ProtocolTypes.STPv2;
            this.FirmwareVersion = "N/A";
            this.FirmwareName = "N/A";
            this.HardwareRevision = "N/A";
            this.VehicleVoltage = "N/A";
        }   // Clear()

        /// <summary>
        /// Parse the Device Information String.
        /// </summary>
        public bool Parse(string deviceinfo)
        {
            // Reset every field first so a failed or partial parse never keeps values from an
            // earlier reply; fields the reply does not reach stay "N/A".
            Clear();

            // A lone "?" or a reply containing "Synchronized" is taken as a device without
            // firmware; a null string would throw here.
            if( deviceinfo == "?" || deviceinfo.Contains("Synchronized") )
            {
                // device is not programmed with firmware
                FirmwareVersion = "Not Programmed !!";
                // Stays invalid after Clear, so ValidData reads false and FirmwareVersion carries
                // the message instead of a version.
                return false;   // bad info
            }

            // Splitting on spaces, brackets, commas and '=' yields empty entries between adjacent
            // separators, so the word indexes below count those empty slots too.
            char[] seps = { ' ', '(', ')', ',', '=' };
            string[] words = deviceinfo.Split(seps);

            // Indexes 0, 3, 6 and 9 are always read, so at least 11 words are needed before
            // anything is taken.
            if (words.Length > 10)
            {
                Description = words[0];
                SerialNumber = words[3];
                // An ID made only of zeros, or an empty word, is treated as not set and UniqueID
                // stays "N/A".
                if (words[6].TrimStart('0').Length > 0)
                {
                    UniqueID = words[6];
                }
                FirmwareVersion = words[9];

                // An unknown protocol word leaves the STPv2 default set by Clear.
                if (words.Length > 11)
                {
                    if (words[11] == "STPv2")
                    {
                        ProtocolType = ProtocolTypes.STPv2;
                    }
                    else if (words[11] == "LDVS")
                    {
                        ProtocolType = ProtocolTypes.LDVS;
                    }
                    else if (words[11] == "LDV")
                    {
                        ProtocolType = ProtocolTypes.LDV;
                    }
                    else if (words[11] == "NMEA")
                    {
                        ProtocolType = ProtocolTypes.NMEA;
                    }
                }

                // Later fields are optional and nested, each needing the reply to reach that many
                // words; for example a 16-word reply fills FirmwareName but leaves
                // HardwareRevision and VehicleVoltage as "N/A".
                if (words.Length > 14)
                {
                    FirmwareName = words[14];

                    if (words.Length > 17)
                    {
                        HardwareRevision = words[17];

                        if (words.Length > 20)
                        {
                            VehicleVoltage = words[20];
                        }   // length = 21
                    }   // length = 18
                }   // length=15
                
                validData = true;
            }
            else
            {
                // Shown in FirmwareVersion so a user sees the problem where the version would
                // appear.
                FirmwareVersion = "Bad identity info !!!";  // this is what we are expecting in return; but we got something else
                return false;
            }

            return true;

        }   // Parse()


        /// <summary>
        /// Simple way for determining if deviceIndo has valid data.
        /// </summary>
        public bool ValidData
        {
            get { return validData; }
        }   // ValidData


        /// <summary>
        /// AVG Description.
        /// </summary>
        public string Description { get { return description; } set { description = value; } }


        /// <summary>
        /// AVG Serial Number.
        /// </summary>
        public string SerialNumber { get { return serialNumber; } set { serialNumber = value; } }


        /// <summary>
        /// AVG Unique ID.
        /// </summary>
        public string UniqueID { get { return uniqueID; } set { uniqueID = value; } }


        /// <summary>
        /// AVG Protocol.
        /// </summary>
        public ProtocolTypes ProtocolType { get { return protocolType; } set { protocolType = value; } }

        /// <summary>
        /// AVG Protocol.
        /// </summary>
        public string ProtocolName { get { return ProtocolType.ToString(); } }


        /// <summary>
        /// AVG Firmware Version.
        /// </summary>
        public string FirmwareVersion { get { return firmwareVersion; } set { firmwareVersion = value; } }


        /// <summary>
        /// AVG Firmware Name.
        /// </summary>
        public string FirmwareName { get { return firmwareName; } set { firmwareName = value; } }


        /// <summary>
        /// AVG Hardware Revision.
        /// </summary>
        public string HardwareRevision { get { return hardwareRevision; } set { hardwareRevision = value; } }


        /// <summary>
        /// AVG Vehicle Voltage.
        /// </summary>
        public string VehicleVoltage { get { return vehicleVoltage; } set { vehicleVoltage = value; } }


    }   // class AVGDeviceInfo
}   // namespace Quanetia.Hardware.Data
