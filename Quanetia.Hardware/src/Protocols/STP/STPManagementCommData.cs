namespace Quanetia.Hardware.Protocols.STP
{
    /**
     * A management message is upto 255 bytes long, the first 12 bytes 
     * are reserved for the stp management packet preamble.  This class
     * is used to peel away the management packet preamble and provide 
     * mean for accessing the possible remaining 240 bytes of the message.
     */
    public class STPManagementCommData
    {
        #region Member Variables
        /// <summary>
        /// The maximum number of bytes a management messages will contain.
        /// </summary>
        private const byte MGMT_MAX_PARAM_SZ = 240;

        #endregion

        #region Properties and Getters/Setters
        /// <summary>
        /// Since the data can be of multiple types, we have to 
        /// have a means to access the data correctly, we supply
        /// an array of bytes.  Depending on the type the user you
        /// will have to cast accordingly.
        /// </summary>
        public byte[] ByteArray = new byte[MGMT_MAX_PARAM_SZ];
        #endregion

        #region Constructor/Destructor
        public STPManagementCommData()
        {
        }
        #endregion 
    }
}
