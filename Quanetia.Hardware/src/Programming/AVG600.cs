/*
 * Sets the LPC2129-based product values inherited from AVG500 and overrides the steps that talk to
 * the board: querying device info, reading an identifier line and pulsing reset. GetDeviceInfo
 * leaves the bootloader and resets the board before querying it over Device. SetupHardwareControl
 * decides which lines those calls use: DTR for reset and RTS for the bootloader.
 */
namespace Quanetia.Hardware.Programming
{
    using Quanetia.Hardware.Data;
    using System;
    using System.Diagnostics;
    using System.Threading;
    using System.Windows.Forms;

    public class AVG600 : AVG500
    {
        public AVG600()
        {
            // Programming starts at DefaultProgrammingBaudRate, 38400, while BaudRates lists
            // 115200 only.
            this.ProductSeries = "AVG600 Series";
            this.Processor = LPC2xxx.Devices.LPC2129;
            this.ProcessorClock = "10000";
            this.DefaultProgrammingBaudRate = 38400;
            this.ProgrammingBaudRate = this.DefaultProgrammingBaudRate;
            this.BaudRates = new int[] { 115200 };
        }

        /// <summary>
        /// Makes up to five escape-and-query rounds and returns true at the first reply that
        /// info.Parse accepts. A parse exception counts as a failed round, while an exception from
        /// the reset or a write ends all rounds with false.
        /// </summary>
        public override bool GetDeviceInfo(out AVGDeviceInfo info)
        {
            // Assigned first, so the out parameter holds an empty record on every false return.
            info = new AVGDeviceInfo(string.Empty);
            try
            {
                this.ExitBootloader();
                this.HardwareReset();
                for (int i = 0; i < 5; i++)
                {
                    this.Device.Write(new byte[] { 0x1b });
                    // 1500 ms gives the application time to act on the escape byte before the
                    // query.
                    Thread.Sleep(1500);
                    this.Device.Write("?");
                    bool parsed = false;
                    try
                    {
                        parsed = info.Parse(this.Device.Response());
                    }
                    catch
                    {
                    }
                    if (parsed)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Sends "*" up to three times until a non-empty line comes back. Read timeouts move on to
        /// the next try; other exceptions escape the method unless they are LPC2xxxException, which
        /// is reported and gives false.
        /// </summary>
        public override bool GetExtendedResult()
        {
            bool ret = false;
            string reply = "";
            this.ReportProgress(80, "Running Tests ...");
            try
            {
                this.ReportProgress(90, "Running Tests ...");
                Trace.Write(".");
                int tries = 0;
                while (tries++ < 3)
                {
                    try
                    {
                        this.Device.Port.Flush();
                        this.Device.Port.Write("*");
                        reply = this.Device.Port.ReadLine();
                        if (reply.Length > 0)
                        {
                            break;
                        }
                    }
                    catch (Exception exception)
                    {
                        if (!(exception is TimeoutException))
                        {
                            throw;
                        }
                    }
                }
                // The reply needs at least four comma-separated fields, and the first is kept as
                // IMEI, so "A,B,C,D" sets IMEI to "A". After three timeouts reply is still empty,
                // splits into one field, and the result is false.
                string[] fields = reply.Split(new char[] { ',' });
                if (fields.Length >= 4)
                {
                    this.IMEI = fields[0];
                    this.ReportInformation("IMEI = " + this.IMEI);
                    ret = true;
                }
                // Progress reaches 100 whether or not the reply parsed.
                this.ReportProgress(100, "Complete");
            }
            catch (LPC2xxx.LPC2xxxException e)
            {
                this.ReportError(e.Message);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Returns false without pulsing when the port is closed.
        /// </summary>
        public override bool HardwareReset()
        {
            return (this.Device.IsOpen && this.Device.HardwareReset());
        }

        public override bool Identify(out string uniqueid)
        {
            throw new Exception("Not implemented yet !!!");
        }

        public override bool IsIdentifySupported()
        {
            return false;
        }

        public override void SetupHardwareControl(LPC2xxx device)
        {
            device.ResetControl = LPC2xxx.ControlSignals.DTR;
            device.BootloaderControl = LPC2xxx.ControlSignals.RTS;
        }
    }
}
