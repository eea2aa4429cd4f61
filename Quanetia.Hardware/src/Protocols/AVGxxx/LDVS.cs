namespace Quanetia.Hardware.Protocols.AVGxxx
{
    /// <summary>
    /// A Protocol implementation for the LDVS protocol supported by B&B Electronics.
    /// </summary>
    public class LDVS : IProtocol
    {

        /// <summary>
        /// Request enum.
        /// </summary>
        public enum Requests
        {
            /// <summary>
            /// Only Reset is defined; Request does not use it.
            /// </summary>
            Reset = 0
        }   // enum Requests


        /// <summary>
        /// Create a new LDVS protocol object.
        /// </summary>
        public LDVS()
            : base()
        { }



        /// <summary>
        /// IProtocol Interface Implementation: Protocol Name.
        /// </summary>
        public string Name { get { return "LDVS"; } }


        /// <summary>
        /// IProcotol Interface Implementation: Description of protocol.
        /// </summary>
        public string Description { get { return "Implements the B&B Electronics LDVS OBDII Protocol"; } }


        /// <summary>
        /// IProtocol interface implementation: Request a value from B&B Electronics.
        /// </summary>
        public string Request(string request)
        {
            // Always returns an empty string whatever the request, so callers get no data from
            // this protocol.
            return "";
        }   // Request()


    }   // class LDVS
}   // namespace Quanetia.Hardware.Protocols.AVGxxx
