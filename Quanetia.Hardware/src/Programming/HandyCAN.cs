/*
 * Adapts the AVG500 programming sequences to an LPC2388-based unit at a fixed 115200 baud,
 * replacing only how it is reset and queried. Reset goes through the device's RTS-driven hardware
 * reset instead of a timed bootloader command, so resetFinishTime is never set here. The inherited
 * flash, erase and test sequences reach these overrides through virtual dispatch.
 */
using System;

using Quanetia.Hardware.FirmwareLoader;
using Quanetia.Hardware.Data;



namespace Quanetia.Hardware.Programming
{
    public class HandyCAN: AVG500
    {
        public HandyCAN()
        {
            this.ProductSeries = "HandyCAN";
            this.Processor = LPC2xxx.Devices.LPC2388;
            this.ProcessorClock = "12000";
            this.DefaultProgrammingBaudRate = 115200;
            this.ProgrammingBaudRate = this.DefaultProgrammingBaudRate;
            this.BaudRates = new int[] { 115200 };
        }

        public override void SetupHardwareControl(LPC2xxx device)
        {
            device.ResetControl = LPC2xxx.ControlSignals.RTS;
            device.BootloaderControl = LPC2xxx.ControlSignals.DTR;
        }


        public override bool HardwareReset()
        {
            if (this.Device.IsOpen)
            {
                return this.Device.HardwareReset();
            }
            else
            {
                return false;
            }
        }

        public override bool GetExtendedResult()
        {
            return true;
        }

        /// <summary>
        /// Leaves the bootloader and resets, then sends '?' up to five times, flushing first and
        /// waiting 2 seconds after each miss. One parsed response is enough, no description check
        /// is made, and every exception ends in false.
        /// </summary>
        public override bool GetDeviceInfo(out AVGDeviceInfo info)
        {
            info = new AVGDeviceInfo("");

            try
            {
                this.ExitBootloader();
                this.HardwareReset();

                for (int retry = 0; retry < 5; retry++)
                {
                    this.Device.Flush();
                    this.Device.Write("?");
                    try
                    {
                        if (info.Parse(this.Device.Response()))
                        {
                            return true;
                        }

                    }
                    catch
                    { }

                    System.Threading.Thread.Sleep(2000);
                }
            }

            catch
            { }

            return false;
        }


        public override bool IsIdentifySupported()
        {
            return false;
        }

        public override bool Identify(out string uniqueid)
        {
            throw new Exception("Not implemented yet !!!");
        }
    }
}
