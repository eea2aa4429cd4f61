/*
 * Gives one read/write interface over either a SerialPort for RS232 or a USBPort, chosen by
 * ConnectionType. Every member switches on the current connection type and touches only the
 * matching port object. If that object is null, writes and setters do nothing and reads return
 * defaults such as an empty string, 0, -1 or false. Open must run first: it creates or reuses the
 * port object, closes it, applies the stored port name, baud rate, device string and a 2000
 * timeout, then opens it. It catches any exception and returns false. Close lowers DTR, closes the
 * port and discards the object.
 */
using System;
using System.IO.Ports;
using Quanetia.IO.Ports;

namespace Quanetia.IO.Ports
{
    public class AVGPort 
    {
        public enum ConnectionTypes
        {
            RS232 = 0,
            USB = 1
        }

        /// <summary>
        /// Each member uses only the field that matches connectionType. Both fields are null until
        /// Open, and Close sets the current type's field back to null.
        /// </summary>
        private SerialPort serial;
        private USBPort usb = null;
        /// <summary>
        /// Set to true only by a successful Open; it is cleared at the start of Open and by Close.
        /// </summary>
        private bool open = false;
        private ConnectionTypes connectionType;

        /// <summary>
        /// For usage of eventuall special Functions.
        /// </summary>
        public SerialPort Serial
        {
            get { return serial; }
        }

        /// <summary>
        /// For usage of eventuall special Functions.
        /// </summary>
        public USBPort USB
        {
            get { return usb; }
        }

        /// <summary>
        /// deviceString is passed to USBPort as its SerialNumber on Open, and commPort is used only
        /// for RS232. commBaud is used for both types and is cast to uint for USB.
        /// </summary>
        private string deviceString = "";
        private string commPort = "COM1";
        private int commBaud = 38400;

        /// <summary>
        /// Only records the type; no port object exists until Open is called.
        /// </summary>
        public AVGPort( ConnectionTypes connection  )
        {
            connectionType = connection;
        }

        public string DeviceString
        {
            get { return deviceString; }
            set { deviceString = value; }
        }

        public string CommPort
        {
            get { return commPort; }
            set { commPort = value; }
        }

        public int CommBaud
        {
            get { return commBaud; }
            set { commBaud = value; }
        }

        /// <summary>
        /// Changing this while a port is open closes that port first, so it is not left holding
        /// the device.
        /// </summary>
        public ConnectionTypes ConnectionType
        {
            get { return connectionType; }
            set
            {
                // Close runs before connectionType is replaced because Close acts only on the port
                // of the current type. In the other order the old port would stay open and its
                // field would stay set.
                if (open && (value != connectionType))
                {
                    Close();
                }
                connectionType = value;
            }
        }

        public bool IsOpen
        {
            get { return open; }
        }

        public void Write(string str)
        {
            // Sends nothing when the port object for the current type does not exist, so writes
            // made before Open are dropped without error.
            switch (connectionType)
            {
                    case ConnectionTypes.RS232:
                if (serial != null)
				{
                         serial.Write(str);
                }
				break;
                    case ConnectionTypes.USB:
                    if (usb != null)
                    {
                        usb.Write(str);
                    }
                    break;
            }
        }

        public void Flush()
        {
            // Only the RS232 receive buffer is discarded. For USB this does nothing, and nothing
            // is sent in either case.
            switch (connectionType)
            {
                    case ConnectionTypes.RS232:
                    if (serial != null)
                    {
                        serial.DiscardInBuffer();
                    }
                    break;
                    case ConnectionTypes.USB:
                    break;
            }
        }


        public void WriteLine(string str)
        {
            switch (connectionType)
            {
                case ConnectionTypes.RS232:
                    if (serial != null)
                    {
                        // SerialPort appends its NewLine value, which defaults to a line feed.
                        serial.WriteLine(str);
                    }
                    break;
                case ConnectionTypes.USB:
                    if (usb != null)
                    {
                        usb.WriteLine(str);
                    }
                    break;
            }
        }

        public void Write(byte[] buffer)
        {
            switch (connectionType)
            {
                case ConnectionTypes.RS232:
                    if (serial != null)
                    {
                        serial.Write(buffer, 0, buffer.Length);
                    }
                    break;
                case ConnectionTypes.USB:
                    if (usb != null)
                    {
                        usb.Write(buffer);
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns an empty string when there is no port object. A SerialPort read that waits
        /// longer than ReadTimeout throws TimeoutException, and it is not caught here.
        /// </summary>
        public string ReadLine()
        {
            string t = "";
            switch (connectionType)
            {
                case ConnectionTypes.RS232:
                    if (serial != null)
                    {
                        t = serial.ReadLine();
                    }
                    break;
                case ConnectionTypes.USB:
                    if (usb != null)
                    {
                        t = usb.ReadLine();
                    }
                    break;
            }
            return t;
        }

        public int ReadTimeout
        {
            get
            {
                switch (connectionType)
                {
                    case ConnectionTypes.RS232:
                        if (serial != null)
                        {
                            return serial.ReadTimeout;
                        }
                        break;
                    case ConnectionTypes.USB:
                        if (usb != null)
                        {
                            return usb.ReadTimeout;
                        }
                        break;
                }
                // -1 is returned when there is no port object for the current type.
                return -1;
            }
            set
            {
                // Setting this before Open has no effect, and Open sets the timeout to 2000
                // anyway, so a different value must be set after Open.
                switch (connectionType)
                {
                    case ConnectionTypes.RS232:
                        if (serial != null)
                        {
                            serial.ReadTimeout = value;
                        }
                        break;
                    case ConnectionTypes.USB:
                        if (usb != null)
                        {
                            usb.ReadTimeout = value;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the number of bytes placed into buffer starting at offset, or 0 when there is no
        /// port object. For RS232 this is at most count and can be fewer.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            int s = 0;

            switch (connectionType)
            {
                case ConnectionTypes.RS232:
                    if (serial != null)
                    {
                        s = serial.Read(buffer, offset, count);
                    }
                    break;
                case ConnectionTypes.USB:
                    if (usb != null)
                    {
                        s = usb.Read(buffer, offset, count);
                    }
                    break;
            }

            return s;
        }


        /// <summary>
        /// Only a USB port supplies an ID; RS232, or USB before Open, gives 0.
        /// </summary>
        public ulong GetUID() 
        {
            ulong uid = 0;
            switch (connectionType)
            {
                case ConnectionTypes.RS232:
                    break;
                case ConnectionTypes.USB:
                    if( usb != null )
                    {
                        uid = usb.GetUID();
                    }
                break;
            }
            return uid;
        }

        public bool Open()
        {
            bool ret = false;
            // Cleared first so that a failed attempt leaves IsOpen false, even if a port was open
            // before.
            open = false;

            switch (connectionType)
            {
                case ConnectionTypes.RS232:
                    try
                    {
                        if (serial == null)
                        {
                            serial = new SerialPort();
                        }
                        else
                        {
                            // An existing SerialPort is closed before it is reconfigured, because
                            // SerialPort rejects a PortName change while it is open.
                            serial.Close();
                        }

                        serial.PortName = commPort;
                        serial.BaudRate = commBaud;
                        // ReadTimeout is in milliseconds, so reads wait up to two seconds. This
                        // replaces any value set before Open.
                        serial.ReadTimeout = 2000;
                        serial.Handshake = Handshake.None;
                        serial.Parity = Parity.None;
                        serial.Open();

                        open = true;
                        ret = true;
                    }
                    catch (Exception excp)
                    {
                        // A failure is not passed on: Open returns false and the port object stays
                        // in place, so the next Open closes and reuses it.
                        excp.ToString();
                    }
                    break;
                case ConnectionTypes.USB:
                    try
                    {
                        if (usb == null)
                        {
                            usb = new USBPort();
                        }
                        else
                        {
                            usb.Close();
                        }
                        // The USB device is selected by deviceString, and DTR is raised before the
                        // port opens.
                        usb.SerialNumber    = deviceString;
                        usb.BaudRate        = (uint) commBaud;
                        usb.ReadTimeout = 2000;
                        usb.DtrEnable = true;
                        usb.Open();

                        open = true;
                        ret = true;
                    }
                    catch (Exception excp)
                    {
                        excp.ToString();
                    }
                    break;
            }
            return ret;
        }

        public void Close()
        {
            switch (connectionType)
            {
                case ConnectionTypes.RS232:
                    if (serial != null)
                    {
                        serial.DtrEnable = false;
                        serial.Close();
                    }
                    // Dropping the object means the next Open builds a fresh SerialPort with the
                    // current settings.
                    serial = null;
                    break;
                case ConnectionTypes.USB:
                    if (usb != null)
                    {
                        usb.DtrEnable = false;
                        usb.Close();
                    }
                    usb = null;
                    break;
            }
            // IsOpen becomes false even when there was no port object to close.
            open = false;
        }

        public bool DtrEnable
        {
            get
            {
                // Reads false when no port object exists for the current type.
                bool d = false;
                switch (connectionType)
                {
                    case ConnectionTypes.RS232:
                        if (serial != null)
                        {
                            d = serial.DtrEnable;
                        }
                        break;
                    case ConnectionTypes.USB:
                        if (usb != null)
                        {
                            d = usb.DtrEnable;
                        }
                        break;
                }
                    return d;
            }
            set
            {
                switch (connectionType)
                {
                    case ConnectionTypes.RS232:
                        if (serial != null)
                        {
                            serial.DtrEnable = value;
                        }
                        break;
                    case ConnectionTypes.USB:
                        if (usb != null)
                        {
                            usb.DtrEnable = value;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// RTS is handled only for RS232. For USB the getter returns false and the setter does
        /// nothing.
        /// </summary>
        public bool RtsEnable
        {
            get
            {
                bool s = false;
                switch (connectionType)
                {
                    case ConnectionTypes.RS232:
                        if (serial != null)
                        {
                            s = serial.RtsEnable;
                        }
                        break;
                    case ConnectionTypes.USB:
                        break;
                }
                return s;
            }
            set
            {
                switch (connectionType)
                {
                    case ConnectionTypes.RS232:
                        if (serial != null)
                        {
                            serial.RtsEnable = value;
                        }
                        break;
                    case ConnectionTypes.USB:
                        break;
                }
            }
        }

    }
}
