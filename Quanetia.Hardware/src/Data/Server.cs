/*
 * Holds an IPv4 address packed into one uint, with the first octet in the top byte, plus a port,
 * and formats them as "a.b.c.d,port". UInt32.MaxValue marks an address that was never set or could
 * not be parsed, and it prints as 255.255.255.255.
 */
using System;
using System.Text;

namespace Quanetia.Hardware.Data
{
    public class Server
    {
        public Server()
        {
            this._ipaddress = UInt32.MaxValue;
            this._port = 0;
        }

        public Server(string ipaddress, uint port)
        {
            // A string with other than four dot-separated parts leaves the address at MaxValue; a
            // non-numeric part makes UInt32.Parse throw.
            string[] parts = ipaddress.Split(new char[] { '.' });
            if (parts.Length == 4)
            {
                this.SetIPAddress(parts[0], parts[1], parts[2], parts[3]);
            }
            else
            {
                this._ipaddress = UInt32.MaxValue;
            }

            this._port = port;
        }

        public Server(uint ipaddress, uint port)
        {
            this._ipaddress = ipaddress;
            this._port = port;
        }

        public uint IPAddress
        {
            get { return this._ipaddress; }
            set { this._ipaddress = value; }
        }

        /// <summary>
        /// Each octet is shifted into its byte and masked, so "192","168","1","10" gives
        /// 0xC0A8010A, and a value above 255 keeps only its low 8 bits ("300" becomes 44).
        /// </summary>
        public void SetIPAddress(string b0, string b1, string b2, string b3)
        {
            // Cleared first because the octets are OR-ed into it.
            this.IPAddress = 0;
            this.IPAddress |= (UInt32.Parse(b0) << 24) & 0xFF000000;
            this.IPAddress |= (UInt32.Parse(b1) << 16) & 0x00FF0000;
            this.IPAddress |= (UInt32.Parse(b2) << 8) & 0x0000FF00;
            this.IPAddress |= UInt32.Parse(b3) & 0x000000FF;
        }

        public uint Port
        {
            get { return this._port; }
            set { this._port = value; }
        }

        public void SetPort(string port)
        {
            this.Port = UInt32.Parse(port);
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(((this._ipaddress >> 24) & 0xFF).ToString());
            sb.Append(".");
            sb.Append(((this._ipaddress >> 16) & 0xFF).ToString());
            sb.Append(".");
            sb.Append(((this._ipaddress >> 8) & 0xFF).ToString());
            sb.Append(".");
            sb.Append((this._ipaddress & 0xFF).ToString());
            sb.Append(",");
            sb.Append(this._port.ToString());
            return sb.ToString();
        }

        private uint _port;
        private uint _ipaddress = UInt32.MaxValue;
    }
}
