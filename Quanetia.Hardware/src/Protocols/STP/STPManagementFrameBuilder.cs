using System;
using System.Collections.Generic;

namespace Quanetia.Hardware.Protocols.STP
{
    /// <summary>
    /// This class centralizes the creation of management frame data to make it easier to add new frames
    /// </summary>
    public class STPManagementFrameBuilder
    {
        /// <summary>
        /// Count of management bytes to send, set only by the typed setters; Clear leaves it as it
        /// was.
        /// </summary>
        private byte management_data_length;
        /// <summary>
        /// 240 bytes holds the whole management payload, including the 12-byte preamble.
        /// </summary>
        private byte[] management_data = new byte[240];

        public STPManagementFrameBuilder()
        {
            // Fills the buffer with 0xCC, so any byte that no setter writes goes out as 0xCC.
            Clear();
        }

        public STPManagementFrameBuilder(STPFrame frame)
        {
            Clear();

            this.CopyFrom(frame);
        }

        public void CopyFrom(STPFrame frame)
        {
            // Skips the 3-byte STP header and copies DataSize bytes of management payload.
            Buffer.BlockCopy(frame.Data, 3, management_data, 0, frame.DataSize);
        }

        #region Byte Accessors
        public STPManagementRequest RequestID
        {
            get { return (STPManagementRequest)management_data[0]; } // First byte	
            set { management_data[0] = (byte)value; } // By Convention this byte is reserved for the
        }
        // type of management request being sent.
        public byte Status
        {
            get { return management_data[1]; } // Second byte – Always 0xCC on Send
            set { management_data[1] = value; }
        }
        public STPComponentID ChannelID
        {
            get { return (STPComponentID)management_data[2]; } // Third byte
            set { management_data[2] = (byte)value; }
        }
        public STPManagementParameterType ParameterType
        {
            get { return (STPManagementParameterType)management_data[3]; } // Fourth byte
            set { management_data[3] = (byte)value; }
        }
        public int ParameterID
        {
            get
            {
                // Parameter ID is little-endian: byte 4 is low, byte 5 is high. For example,
                // 0x1234 is stored as 34 12.
                int b = (management_data[5] << 8); // Fifth byte
                b |= management_data[4];

                return b;
            }
            set
            {
                // Writes the high byte to offset 5 and the low byte to offset 4, matching the
                // getter.
                management_data[5] = (byte)((value >> 8) & 0xFF);
                management_data[4] = (byte)(value & 0xFF);
            }
        }
        public byte Priority
        {
            get { return management_data[6]; }
            set { management_data[6] = value; }
        }

        public uint ParameterIndex
        {
            get
            {
                // Parameter index is little-endian in bytes 8 to 11. For example, 0x01020304 is
                // stored as 04 03 02 01.
                uint b = ((uint)management_data[11]) << 24; // Conventionally, the last four bytes are reserved for parameter index used to index a channel configuration
                b |= ((uint)management_data[10]) << 16; // parameter or used to access the channel & data direction related configuration parameters.
                b |= ((uint)management_data[9]) << 8;
                b |= ((uint)management_data[8]);

                return b;
            }
            set
            {
                management_data[11] = (byte)((value >> 24) & 0xFF);
                management_data[10] = (byte)((value >> 16) & 0xFF);
                management_data[9] = (byte)((value >> 8) & 0xFF);
                management_data[8] = (byte)(value & 0xFF);
            }
        }
        #endregion

        #region Strong-Typed Set Accessors
        /// <summary>
        /// Each scalar setter fills bytes 12 to 15 and sets the length to 16, which is 12 preamble
        /// bytes plus 4 value bytes.
        /// </summary>
        public void SetBool(bool boVal)
        {
            this.ParameterType = STPManagementParameterType.BOOL;

            management_data[15] = 0;
            management_data[14] = 0;
            management_data[13] = 0;
            management_data[12] = (byte)(boVal ? 1 : 0);

            management_data_length = 16; // The frame length always includes bytes 0-11(Always 12 bytes for system use)
        }										// The data in management data could go in bytes 12-15

        public void SetU8(byte u8Val)
        {
            this.ParameterType = STPManagementParameterType.UINT8;

            management_data[15] = 0;
            management_data[14] = 0;
            management_data[13] = 0;
            management_data[12] = u8Val;

            management_data_length = 16; // The frame length always includes bytes 0-11(Always 12 bytes for system use)
        }										// The data in management data could go in bytes 12-15

        public void SetU16(ushort u16Val)
        {
            this.ParameterType = STPManagementParameterType.UINT16;

            management_data[15] = 0;
            management_data[14] = 0;
            management_data[13] = (byte)((u16Val >> 8) & 0xFF);
            management_data[12] = (byte)(u16Val & 0xFF);

            management_data_length = 16; // The frame length always includes bytes 0-11(Always 12 bytes for system use)
        }                                       // The data in management data could go in bytes 12-15

        public void SetU32(uint u32Val)
        {
            this.ParameterType = STPManagementParameterType.UINT32;

            management_data[15] = (byte)((u32Val >> 24) & 0xFF);
            management_data[14] = (byte)((u32Val >> 16) & 0xFF);
            management_data[13] = (byte)((u32Val >> 8) & 0xFF);
            management_data[12] = (byte)(u32Val & 0xFF);

            management_data_length = 16; // The frame length always includes bytes 0-11(Always 12 bytes for system use)
        }                                       // The data in management data could go in bytes 12-15

        /// <summary>
        /// The length byte goes in offset 12 and the contents from offset 13. The array must hold
        /// at least arraylength bytes when arraylength is above 0.
        /// </summary>
        public void SetU8Array(byte arraylength, byte[] array)
        {
            this.ParameterType = STPManagementParameterType.BYTEARRAY;

            management_data[12] = arraylength;

            // Skipping the copy when the length is zero lets a null array be passed for an empty
            // value. Only arraylength bytes are copied.
            if (arraylength > 0)
                Array.Copy(array, 0, management_data, 13, arraylength);

            // Total length is 13 plus the array length. For example, 5 bytes give 18.
            management_data_length = arraylength;
            management_data_length += 13;
        }
        #endregion

        /// <summary>
        /// This function that receives the frame length that corresponds to the currently loaded array
        /// </summary>
        /// <returns>returns frame length</returns>
        public byte u8GetFrameLength()
        {
            // For a byte array of 5 this returns 12 + 6 = 18. For any scalar type it returns 16.
            return (byte)(12 + GetParamLen());
        }

        public byte GetParamLen()
        {
            if (this.ParameterType == STPManagementParameterType.NONE)
                return 0;
            else if (this.ParameterType == STPManagementParameterType.BYTEARRAY)
                return (byte)(management_data[12] + 1);
            else
                return 4;
        }

        #region Strong-Typed Get Accessors
        /// <summary>
        /// The getters read the value where the setters put it: little-endian from byte 12.
        /// </summary>
        public bool GetBool()
        {
            if (management_data[12] == 0)
                return false;
            else
                return true;
        }

        public byte GetU8()
        {
            return management_data[12];
        }

        public ushort GetU16()
        {
            ushort tmp = 0;
            tmp = (ushort)(((ushort)management_data[13]) << 8);
            tmp |= (ushort)management_data[12];

            return (ushort)tmp;
        }

        public uint GetU32()
        {
            uint tmp = 0;
            tmp = (((uint)management_data[15]) << 24);
            tmp |= (((uint)management_data[14]) << 16);
            tmp |= (((uint)management_data[13]) << 8);
            tmp |= ((uint)management_data[12]);

            return tmp;
        }

        /// <summary>
        /// Reads the length from offset 12 and copies that many bytes starting at offset 13. A
        /// length of 0 returns an empty array.
        /// </summary>
        public byte[] GetU8Array(ref byte arraylength)
        {
            arraylength = management_data[12];
            byte[] temp = new byte[arraylength];

            for (int i = 0; i < arraylength; i++)
            {
                temp.SetValue(management_data[i + 13], i);
            }

            return temp;
        }
        #endregion

        /// <summary>
        /// Returns the live buffer, so changes made through it change this builder.
        /// </summary>
        public byte[] Data
        {
            get { return management_data; }
        }
        public byte DataLength
        {
            get { return management_data_length; }
        }
        public void Clear()
        {
            // Resets every byte to 0xCC. The data length and parameter type are not reset here.
            for (int i = 0; i < management_data.Length; i++)
                management_data[i] = 0xcc;
        }
    }
}
