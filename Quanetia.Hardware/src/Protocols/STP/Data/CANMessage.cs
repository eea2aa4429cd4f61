/*
 * Holds one CAN frame (identifier, channel, length, payload, timestamp, direction and extended
 * flag) as a plain mutable record. Every parameterised constructor goes through Init, which
 * assigns all seven fields. The shorter overloads fill in whatever they omit: time 0, ext false,
 * channel 0 and type RX. The parameterless constructor instead builds an 8-byte TX frame. ToString
 * renders the identifier, length and payload in hex.
 */
using System;

namespace Quanetia.Hardware.Protocols.STP.Data
{
    public class CANMessage
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)] private uint id;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)] private byte channel;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)] private byte dlc;
        /// <summary>
        /// The payload array and dlc are stored independently, so nothing keeps data.Length equal
        /// to DLC.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)] private byte[] data;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)] private uint time;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)] private CANMessageType type;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)] private bool ext;

        public uint ID { get { return id; } set { id = value; } }
        public byte Channel { get { return channel; } set { channel = value; } }
        public byte DLC { get { return dlc; } set { dlc = value; } }
        public byte[] Data { get { return data; } set { data = value; } }
        public uint Time { get { return time; } set { time = value; } }
        public CANMessageType Type { get { return type; } set { type = value; } }
        public bool Ext { get { return ext; } set { ext = value; } }
        
        public CANMessage()
        {
            id = 0;
            dlc = 8;
            // The array is sized from dlc, which was set on the line above, so a default message
            // carries eight zero bytes.
            data = new byte[dlc];
            time = 0;
            ext = false;
            channel = 0;
            type = CANMessageType.TX;
        }

        public void Init(uint _id,
                         byte _dlc,
                         byte[] _data,
                         uint _time,
                         bool _ext,
                         byte _channel,
                         CANMessageType _type)
        {
            id = _id;
            dlc = _dlc;
            // Only the reference is stored, so later writes to the caller's array show up in this
            // message.
            data = _data;
            time = _time;
            ext = _ext;
            channel = _channel;
            type = _type;
        }

        public CANMessage(uint _id,
                          byte _dlc,
                          byte[] _data,
                          uint _time,
                          bool _ext,
                          byte _channel,
                          CANMessageType _type)
        {
            // The other constructors below also delegate here, passing their own defaults for the
            // arguments they leave out.
            Init(_id, _dlc, _data, _time, _ext, _channel, _type);
        }

        public CANMessage(uint _id,
                          byte _dlc,
                          byte[] _data,
                          uint _time,
                          bool _ext,
                          byte _channel)
        {
            Init(_id, _dlc, _data, _time, _ext, _channel, CANMessageType.RX);
        }

        public CANMessage(uint _id,
                          byte _dlc,
                          byte[] _data,
                          uint _time,
                          bool _ext)
        {
            Init(_id, _dlc, _data, _time, _ext, 0, CANMessageType.RX);
        }

        public CANMessage(uint _id,
                          byte _dlc,
                          byte[] _data,
                          uint _time)
        {
            Init(_id, _dlc, _data, _time, false, 0, CANMessageType.RX);
        }

        public CANMessage(uint _id,
                          byte _dlc,
                          byte[] _data)
        {
            Init(_id, _dlc, _data, 0, false, 0, CANMessageType.RX);
        }

        public void Clear()
        {
        }

        public override string ToString()
        {
            // X4 pads to at least four hex digits, so 0x1A3 prints as "ID=0x01A3", while a wider
            // identifier such as 0x18FEF100 prints all eight digits.
            string s = "ID=0x" + id.ToString("X4");
            s += ", DLC=" + dlc;
            s += ", DATA=";
            // Walks the whole array rather than DLC bytes, and puts a space after each byte, so
            // {0x01, 0xFF} gives "DATA=01 FF " with a trailing space.
            foreach (byte b in data) s += b.ToString("X2") + " ";
            return s;
        }
    }
}
