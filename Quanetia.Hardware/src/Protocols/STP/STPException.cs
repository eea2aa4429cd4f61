using System;

namespace Quanetia.Hardware.Protocols.STP
{
    /// <summary>
    /// Thrown where an STP operation fails in a call that returns no STPError.
    /// </summary>
    public class STPException : Exception
    {
        private readonly STPError error;

        public STPException(STPError error)
            : base("STP error : " + error.ToString())
        {
            this.error = error;
        }

        public STPError Error
        {
            get { return error; }
        }
    }
}
