using System;
using Quanetia.Hardware.Data;
using Quanetia.Hardware.Programming;

namespace FlashUnit
{
    /// <summary>
    /// Example caller of Quanetia.Hardware: identifies a unit on a serial port, then flashes a
    /// firmware file into it through the driver its product name selects.
    /// Usage: FlashUnit PRODUCT PORT FILE (a .hex, .bin or .dat image)
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: FlashUnit PRODUCT PORT FILE");
                Console.WriteLine("products: " + string.Join(", ", SupportedProducts.GetNames()));
                return 2;
            }

            AVG avg = SupportedProducts.CreateAVG(args[0]);
            avg.OnProgress += (o, e) => Console.WriteLine(e.Description);
            avg.OnError += (o, e) => Console.WriteLine(e.Description);

            if (!avg.Open(args[1], avg.ProgrammingBaudRate))
            {
                Console.WriteLine("Failed to open " + args[1]);
                return 1;
            }

            AVGDeviceInfo info;
            if (avg.GetDeviceInfo(out info))
            {
                Console.WriteLine("Unit: " + info.Description + ", serial " + info.SerialNumber + ", firmware " + info.FirmwareVersion);
            }
            else
            {
                Console.WriteLine("Unit did not identify itself: " + info.FirmwareVersion);
            }

            // The image is loaded first so that the bootloader's reset delay fits its block count.
            avg.LoadFile(args[2]);
            avg.EnterBootloader();
            avg.HardwareReset();
            bool flashed = avg.Flash(args[2], new Quanetia.Hardware.FirmwareLoader.Avg());
            avg.Close();

            Console.WriteLine(flashed ? "Flash complete" : "Flash failed");
            return flashed ? 0 : 1;
        }
    }
}
