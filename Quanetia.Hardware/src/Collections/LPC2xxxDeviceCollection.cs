/*
 * Declares an empty collection class with only a parameterless constructor.
 */
namespace Quanetia.Hardware.Collections
{
    public class LPC2xxxDeviceCollection 
    {
        public LPC2xxxDeviceCollection()
        {
        }
    }

}
