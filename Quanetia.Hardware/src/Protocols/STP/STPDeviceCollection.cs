using System.Collections.Generic;

namespace Quanetia.Hardware.Protocols.STP
{
    /// <summary>
    /// The STP devices a session has found.
    /// </summary>
    public class STPDeviceCollection : List<STPDevice>
    {
    }
}
