using System;
using Quanetia.Hardware.Data;
using Quanetia.Hardware.Protocols.STP;


namespace Quanetia.Hardware.Programming
{
    /// <summary>
    /// This is the class that has unique settings for the AVG700 Series units
    /// that need to be taken into account by the program() function
    /// </summary>
    public class AVG700 : AVG
    {
        public AVG700()
        {
            ProductSeries = "AVG700 Series";               // Set the product series so we can use it during programming
            Processor = LPC2xxx.Devices.LPC2468;                // Set the processor type for if/when we add the manual programming function
            // The clock is kept as a string in the units the programming code expects.
            ProcessorClock = "12000";                       // Set the processor clock frequency

            DefaultProgrammingBaudRate = 115200;
            // The programming rate starts at the default of 115200 baud and can be changed later.
            ProgrammingBaudRate = DefaultProgrammingBaudRate;    // Set the baud rate for this device
        }

        #region LPC2xxx Device Overrides
        public override void SetupHardwareControl(LPC2xxx device)
        {
            // DTR drives reset and RTS drives the bootloader line on this series.
            device.ResetControl = LPC2xxx.ControlSignals.DTR;
            device.BootloaderControl = LPC2xxx.ControlSignals.RTS;
        }

        #endregion
        #region AVG Overrides

        /// <summary>
        /// Call this function to invoke the AVG Production Test.
        /// </summary>
        /// <param name="entrypoint">Entry point of function in IROM</param>
        /// <param name="testResult">Byte where code version resides</param>
        /// <returns>True is all tests pass</returns>
        public override bool RunProductionTest(uint entrypoint, ref byte testResult)
        {
            throw new Exception("Not implemented yet !!!");
        }

        /// <summary>
        /// Get Basic Device Info on the AVG700 Series units
        /// </summary>
        /// <param name="info">Data structure that contains the device info</param>
        /// <returns>True if successful</returns>
        public override bool GetDeviceInfo(out AVGDeviceInfo info)
        {
            throw new Exception("Not implemented yet !!!");
        }

        /// <summary>
        /// Always returns true for this series.
        /// </summary>
        public override bool GetExtendedResult()
        {
            return true;
        }
        #endregion
        #region Firmware download functions (should be over-riden)
        /// <summary>
        /// The true flag makes any call to this overload a compile-time error.
        /// </summary>
        [Obsolete( "use Flash(Quanetia.Hardware.FirmwareLoader.Default)", true )]
        public override bool Flash()
        {
            throw new Exception("Function now obsolete !!!");
        }
        public override bool Flash( FirmwareLoader.Default loader )
        {
            throw new Exception("Not implemented yet !!!");
        }

        public override bool Erase()
        {
            throw new Exception("Not implemented yet !!!");
        }

        /// <summary>
        /// Returns false, so callers should not call Identify on this series.
        /// </summary>
        public override bool IsIdentifySupported()
        {
            return false;
        }

        public override bool Identify( out string uniqueid )
        {
            throw new Exception("Not implemented yet !!!");
        }
        #endregion
    }
}
