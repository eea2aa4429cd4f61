/*
 * Reads the serial port entries that Windows records in the registry.
 */
namespace Quanetia.IO.Ports
{
    using Microsoft.Win32;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;

    public class Usage
    {
        /// <summary>
        /// Returns the value names under HARDWARE\DEVICEMAP\SERIALCOMM, or null rather than an
        /// empty array when that key is missing.
        /// </summary>
        public static string[] GetDeviceNames()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            if (key != null)
            {
                string[] sub = key.GetValueNames();
                key.Close();
                return sub;
            }
            return null;
        }

        public static Process GetDeviceOwnerProcess(string device)
        {
            return null;
        }

        public static Process GetCommPortOwnerProcess(string portname)
        {
            return null;
        }
    }
}
