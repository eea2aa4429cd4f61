/*
 * Defines the LDV protocol object behind the IProtocol interface: its Name and Description
 * properties return fixed strings, and its Requests enum declares a single member, Reset, for
 * callers to name requests.
 */
using System.IO.Ports;

namespace Quanetia.Hardware.Protocols.AVGxxx
{
    /// <summary>
    /// LDV protocol object 
    /// </summary>
    public class LDV:IProtocol
    {
        #region Enums
        public enum Requests
        {
            Reset,
        }
        #endregion  
        public LDV()
        {
        }

        #region Protocol providers
        public string Name
        {
            get { return "LDV"; }
        }
        public string Description
        {
            get { return "Implements the B&B Electronics LDV Command - Response Protocol"; }
        }

        public string Request(string request)
        {
            return "";
        }

        #endregion
    }
}
