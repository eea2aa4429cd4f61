/*
 * Sets up the AVG650 variant of the AVG500 programmer: an LPC2129 target, its baud rates, and
 * which serial control lines drive reset and boot mode. Reset and all port traffic go through the
 * inherited Device. GetExtendedResult reads an IMEI by sending '*', and GetDeviceInfo leaves the
 * bootloader, resets, then polls with ESC and '?'. Identify is reported as unsupported.
 */
using System;
using System.Windows.Forms;
using Quanetia.Hardware.Data;
using Quanetia.Hardware.Intel;
using System.Diagnostics;
using System.Threading;

namespace Quanetia.Hardware.Programming
{
    public class AVG650 : AVG500
    {
        public AVG650()
        {
            this.ProductSeries = "AVG650";

            this.Processor = LPC2xxx.Devices.LPC2129;
            this.ProcessorClock = "10000";

            this.DefaultProgrammingBaudRate = 38400;
            // The programming rate starts at the 38400 default, while BaudRates separately lists
            // only 115200.
            this.ProgrammingBaudRate = this.DefaultProgrammingBaudRate;
            this.BaudRates = new int[] { 115200 };
        }

        public override void SetupHardwareControl(LPC2xxx device)
        {

            device.ResetControl = LPC2xxx.ControlSignals.DTR; // DTR = RESET
            device.BootloaderControl = LPC2xxx.ControlSignals.RTS; // RTS = ISP
        }

        public override bool HardwareReset()
        {
            // With the port closed, no reset is tried and false is returned.
            return Device.IsOpen && Device.HardwareReset();
        }

        /// <summary>
        /// Sends '*' up to three times, retrying only on timeouts, and takes the first comma field
        /// of a reply with at least four fields as the IMEI.
        /// </summary>
        public override bool GetExtendedResult()
        {
            Boolean ret = false;
            String value = "";

            this.ReportProgress(80, "Running Tests ...");
            try
            {
                this.ReportProgress(90, "Running Tests ...");

                Trace.Write(".");

                // i++ < 3 runs the body for i = 0, 1 and 2. An empty reply also moves on to the
                // next try. After three empty replies, value stays "" and splits into one part, so
                // ret stays false.
                Int32 i = 0;
                while (i++ < 3)
                {
                    try
                    {
                        Device.Port.Flush();
                        Device.Port.Write("*");
                        value = Device.Port.ReadLine();
                        if (value.Length > 0)
                        {
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        // Other errors are rethrown. Only an LPC2xxxException is caught below, so
                        // any other error leaves this method.
                        if (e is TimeoutException)
                        {
                            // Ignore and try again
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
                string[] parts = value.Split(new char[] { ',' });
                // For example, "A,B,C,D" gives four parts and A becomes the IMEI, while "A,B,C"
                // gives three and leaves ret false.
                if (parts.Length >= 4)
                {
                    this.IMEI = parts[0];
                    string info = "IMEI = " + this.IMEI;
                    this.ReportInformation(info);
                    ret = true;
                }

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
        /// Resets into the application, then makes up to five attempts: send ESC, wait 1.5 s, then
        /// query with '?'. All errors are swallowed and reported as false.
        /// </summary>
        public override Boolean GetDeviceInfo(out AVGDeviceInfo info)
        {
            info = new AVGDeviceInfo("");
            int i;

            try 
            { 
                // A throw from either call goes to the outer catch, so no query is sent and false
                // is returned.
                this.ExitBootloader();
                this.HardwareReset();

                for (i = 0; i < 5; i++)
                {
                    this.Device.Write(new byte[] { 0x1b });
                    System.Threading.Thread.Sleep(1500);
                    this.Device.Write("?");

                    try 
                    {
                        // A failed parse or a throw from Response costs only this attempt; the
                        // next pass sends ESC again.
                        if (info.Parse(this.Device.Response()))
                        {
                            return true;
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                
                }
            }
            catch 
            {
                // ignore
            }
            
            // info stays set to the object made at the top, as the out parameter requires.
            return false;
        }

        public override bool IsIdentifySupported()
        { 
            return false; 
        }

        public override Boolean Identify(out String uniqueid)
        {
            throw new Exception("Not implemented yet !!!");
        }



         }
}
