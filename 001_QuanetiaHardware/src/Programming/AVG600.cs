namespace Quanetia.Hardware.Programming
{
    using Quanetia.Hardware.Data;
    using System;
    using System.Diagnostics;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// Production-line driver for the AVG600 family, running on an LPC2129 and reusing the AVG500
    /// programming flow with its own reset, info query and final test.
    /// </summary>
    public class AVG600 : AVG500
    {
        public AVG600()
        {
            base.ProductSeries = "AVG600 Series";
            base.Processor = LPC2xxx.Devices.LPC2129;
            // Clock is given in kHz, so "10000" is 10 MHz; LPC2xxx.Connect only accepts 1 to 14
            // MHz after dividing by 1000.
            base.ProcessorClock = "10000";
            // 0x9600 is 38400 baud for bootloader programming; 0x1c200 below is 115200 baud.
            base.DefaultProgrammingBaudRate = 0x9600;
            base.ProgrammingBaudRate = base.DefaultProgrammingBaudRate;
            base.BaudRates = new int[] { 0x1c200 };
        }

        public override bool GetDeviceInfo(out AVGDeviceInfo info)
        {
            info = new AVGDeviceInfo(string.Empty);
            // Any failure, including a port that will not write, ends in a false return rather
            // than an exception.
            try
            {
                // Bootloader control is released before the reset so the unit restarts into its
                // application, which answers "?" with device information.
                this.ExitBootloader();
                this.HardwareReset();
                // Up to five tries, each costing at least 1.5 seconds of settling time.
                for (int i = 0; i < 5; i++)
                {
                    byte[] buffer1 = new byte[] { 0x1b };
                    base.Device.Write(buffer1);
                    // 0x5dc is 1500 ms, giving the application time to act on the escape byte
                    // before the query.
                    Thread.Sleep(0x5dc);
                    base.Device.Write("?");
                    bool flag = false;
                    try
                    {
                        // A parse exception counts as a failed try, so the loop moves on to the
                        // next attempt.
                        flag = info.Parse(base.Device.Response());
                    }
                    catch
                    {
                    }
                    if (flag)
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
        /// Final test: sends "*" and takes the first comma-separated field of the reply as the
        /// IMEI.
        /// </summary>
        public override bool GetExtendedResult()
        {
            bool flag = false;
            string str = "";
            base.ReportProgress(80, "Running Tests ...");
            try
            {
                base.ReportProgress(90, "Running Tests ...");
                Trace.Write(".");
                int num2 = 0;
                // Three tries; a read timeout just retries, and any other exception goes up to the
                // caller.
                while (num2++ < 3)
                {
                    try
                    {
                        base.Device.Port.Flush();
                        base.Device.Port.Write("*");
                        str = base.Device.Port.ReadLine();
                        if (str.Length > 0)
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
                string[] strArray = str.Split(new char[] { ',' });
                // Fewer than four fields, including an empty reply after all retries, leaves the
                // result false without raising an error.
                if (strArray.Length >= 4)
                {
                    base.IMEI = strArray[0];
                    string str2 = "IMEI = " + base.IMEI;
                    base.ReportInformation(str2);
                    flag = true;
                }
                base.ReportProgress(100, "Complete");
            }
            catch (LPC2xxx.LPC2xxxException exception2)
            {
                base.ReportError(exception2.Message);
                flag = false;
            }
            return flag;
        }

        public override bool HardwareReset()
        {
            return (base.Device.IsOpen && base.Device.HardwareReset());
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
            // On this board DTR drives reset and RTS drives the bootloader-entry pin, which
            // differs from the LPC2xxx defaults.
            device.ResetControl = LPC2xxx.ControlSignals.DTR;
            device.BootloaderControl = LPC2xxx.ControlSignals.RTS;
        }
    }
}
