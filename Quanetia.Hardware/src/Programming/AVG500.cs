/*
 * Drives an LPC2129-based product series over a serial bootloader link: it resets the unit, reads
 * its identity, erases it, writes a decoded firmware image block by block, and can load and run a
 * production test and collect its result. Every operation that touches the chip goes through
 * Connect, a device ID check and EraseAll before any write, and stops at the first failing step
 * with an error report. Flashing and test runs both read the image from the inherited decoder and
 * report through ReportBeginning, ReportProgress and ReportComplete. A bootloader-side reset
 * records in resetFinishTime when it will end, and a later application-side reset blocks until
 * that moment has passed.
 */
using System;
using System.Threading;
using System.Diagnostics;

using Quanetia.Hardware.FirmwareLoader;
using Quanetia.Hardware.Data;



namespace Quanetia.Hardware.Programming
{
    /// <summary>
    /// The flashing and test sequences call HardwareReset and GetDeviceInfo virtually, so a derived
    /// class can replace only those steps and keep the rest.
    /// </summary>
    public class AVG500: AVG
    {
        /// <summary>
        /// Expected end of a command-driven bootloader reset; DateTime(0), tick zero, means no
        /// reset is pending, and HardwareReset both sets and clears it.
        /// </summary>
        private DateTime resetFinishTime = new DateTime(0);

        /// <summary>
        /// ProgrammingBaudRate starts at the 38400 default, which is not itself in the BaudRates
        /// list.
        /// </summary>
        public AVG500()
        {
            this.ProductSeries = "AVG500 Series";
            this.Processor = LPC2xxx.Devices.LPC2129;
            this.ProcessorClock = "10000";
            this.DefaultProgrammingBaudRate = 38400;
            this.ProgrammingBaudRate = this.DefaultProgrammingBaudRate;
            this.BaudRates = new int[] { 9600, 19200, 115200 };
        }

        /// <summary>
        /// Only DTR is assigned, for bootloader entry, with no reset line; HardwareReset below
        /// resets this series by sending a command instead.
        /// </summary>
        public override void SetupHardwareControl(LPC2xxx device)
        {
            device.ResetControl = LPC2xxx.ControlSignals.None;
            device.BootloaderControl = LPC2xxx.ControlSignals.DTR;
        }


        /// <summary>
        /// Returns false when the port is closed, when the bootloader command gets no OK, or when
        /// an application-side reset is asked for with no bootloader reset pending.
        /// </summary>
        public override bool HardwareReset()
        {
            if (this.Device.IsOpen)
            {
                if (this.InBootloader)
                {
                    // BootLoader reset - Uses '$BOOT=n' command
                    int nBlocks = this.decoder.GetValidBlockCount();
                    if (nBlocks == 0)
                    {
                        // With no valid blocks the wait is sized as for a full image: 512 * 0.27 +
                        // 1 = 139.24 seconds.
                        nBlocks = 512; // Assume a full block count 
                    }
                    // Wait time = number of blocks * 270ms plus 1 second for good measure !
                    double waitTime = nBlocks * 0.27 + 1.0;
                    // The wait in seconds is sent as text with default double formatting, e.g. 100
                    // valid blocks gives about 28 seconds; the reply must contain OK within the
                    // 1000 timeout.
                    bool resp = this.Device.Command("AT$BOOT=" + waitTime.ToString(), "OK", 1000);
                    if (resp)
                    {
                        // Remember the time so we can wait for it at the start 
                        // of the production test or erase or firmware upgrade
                        this.resetFinishTime = DateTime.Now.AddSeconds(waitTime);
                        return true; // Successful Hardware Reset
                    }
                    else
                    {
                        return false; // Hardware Reset failed
                    }
                }
                else
                {
                    // Application Code based reset
                    if (this.resetFinishTime != new DateTime(0))
                    {
                        // Our boot reset is still busy, wait for it to finth before doing an application code reset
                        while (this.resetFinishTime.CompareTo(DateTime.Now) > 0)
                        {
                            // Not yet finished, wait for it to complete
                            Thread.Sleep(1000);
                        }
                        // Boot reset is finished, clear the wait flag ready for a new cycle
                        this.resetFinishTime = new DateTime(0);
                        return true;
                    }
                    // No bootloader reset is pending, so a plain application-side reset reports
                    // failure; a second call after a finished wait also lands here, since the wait
                    // clears resetFinishTime.
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Any exception is swallowed and yields false, possibly with info partly filled.
        /// </summary>
        public override bool GetDeviceInfo(out AVGDeviceInfo info)
        {
            bool done = false;
            info = new AVGDeviceInfo("");

            try
            {
                this.Device.Write("?");
                // The '?' query is answered by two responses and both must parse; the second is
                // not read at all when the first fails to parse.
                if (info.Parse(this.Device.Response()) && info.Parse(this.Device.Response()))
                {
                    if (info.Description.StartsWith("AVG"))
                    {
                        done = true;
                    }
                    else if (info.Description.StartsWith("TVG"))
                    {
                        done = true;
                    }
                    else if (info.Description.StartsWith("T-SCAN"))
                    {
                        done = true;
                    }
                    else
                    {
                        // A description not starting with AVG, TVG or T-SCAN clears info and
                        // leaves a marker text in FirmwareVersion, and the method returns false.
                        info.Clear();
                        info.FirmwareVersion = "Unexpected device info !";
                    }
                }
            }
            catch (Exception)
            {
            }
            return done;
        }

        /// <summary>
        /// This series has no extended data to fetch; RunProductionTest calls this and ignores the
        /// result.
        /// </summary>
        public override bool GetExtendedResult()
        {
            return true;
        }

        /// <summary>
        /// Erases the chip, writes the image to RAM or flash, starts it, optionally relays its
        /// verbose output, then polls for the test result. testResult is assigned only once polling
        /// has run, so on an earlier failure the caller's value is left untouched. Progress runs
        /// 0-80 while writing, 80-99 while polling and 100 at the end. Returns false on any
        /// failure, including a polled result other than 49.
        /// </summary>
        public override bool RunProductionTest(uint entrypoint, ref byte testResult)
        {
            this.Status = AVGStatus.Flashing;

            // Get the USB ID int the background while we are flashing
            this.USBID = this.Device.GetUSBID();

            // Normal Flash programming
            int blockCount = 0;        // Keep the number of valid blocks written
            // The initial value is never used: it is set again once the erase succeeds, and only
            // read on that path.
            bool executeRAM = true;    // Will get set to false if the code can't be executed from RAM
            bool success = false;
            if (this.Device.IsOpen)
            {
                // Connect receives the current Synchronized flag; the normal exit and the
                // LPC2xxxException exit both set it false, so the next run passes false.
                LPC2xxx.ConnectErrorCodes cresult = this.Device.Connect(this.Synchronized);
                if (cresult == LPC2xxx.ConnectErrorCodes.OK)
                {
                    this.ProcessorID = this.Device.ID;
                    if (this.Device.VerifyDeviceID(this.Processor))
                    {
                        LPC2xxx.EraseErrorCodes eresult = this.Device.EraseAll();
                        if (eresult == LPC2xxx.EraseErrorCodes.OK)
                        {
                            success = true;

                            byte[] buffer = this.decoder.GetBuffer();
                            int maxBlock = this.decoder.GetMaxBlockCount();
                            UInt32 index = 0;

                            // Where the image starts executing decides both the target memory for
                            // every block and whether block 0 is written.
                            if (this.Device.IsInRAM(this.decoder.ExecutionStartAddress))
                            {
                                // Start of execution is in RAM, can do programming and execution from RAM
                                executeRAM = true;
                                index = 1;  // First 512 bytes are vector table at runtime, so skip it
                            }
                            else
                            {
                                // Start of execution is not in RAM so programming will be to FLASH
                                executeRAM = false;
                            }


                            // The total given here is the highest block index, not the number of
                            // valid blocks as in Flash.
                            this.ReportBeginning(maxBlock);
                            this.ReportInformation("Writing to " + (executeRAM ? "RAM" : "FLASH") + " ...");

                            // Write all blocks that contain valid data
                            int retry = 0;
                            int fail = 0;
                            LPC2xxx.WriteErrorCodes result = LPC2xxx.WriteErrorCodes.OK;
                            // The bound is inclusive, so block maxBlock itself is written when
                            // valid; invalid blocks are skipped and not counted.
                            for (; index <= maxBlock; index++)
                            {
                                if (this.decoder.IsBlockValid(index))
                                {
                                    for (retry = 0; retry < 4; retry++)
                                    {
                                        if (executeRAM)
                                        {
                                            // Buffer offset and target address are both index *
                                            // BlockSize, so each block lands where it sits in the
                                            // image; with a BlockSize of 512, block 3 goes from
                                            // offset 1536 to address 1536.
                                            result = this.Device.WriteRAMData(buffer, index * this.decoder.BlockSize, this.decoder.BlockSize, index * this.decoder.BlockSize);
                                        }
                                        else
                                        {
                                            result = this.Device.WriteData(buffer, index * this.decoder.BlockSize, this.decoder.BlockSize, index * this.decoder.BlockSize);
                                        }

                                        if (result == LPC2xxx.WriteErrorCodes.OK)
                                        {
                                            blockCount++;
                                            // Writing fills 0-80 of the bar, scaled by maxBlock
                                            // rather than by the valid count, e.g. 30 written of
                                            // maxBlock 120 gives 30 / 120 * 80 = 20; if some
                                            // blocks are invalid the bar stops short of 80.
                                            int progress = (int)(((float)blockCount / (float)maxBlock) * 80.0);
                                            this.ReportProgress(progress, "Writing to " + (executeRAM ? "RAM" : "FLASH") + " ... " + progress.ToString() + "%");

                                            break;
                                        }
                                        fail++;
                                    }

                                    // retry reaches 4 only when all four attempts for this block
                                    // failed; fail counts failures over the whole image, so 20 or
                                    // more in total also stops the write.
                                    if (retry == 4 || fail >= 20)
                                    {
                                        success = false;
                                        this.ReportError("Flash failed with Too many retry's");
                                        this.ReportInformation("Write Failed: Too many retry's writing block " + index);
                                        // Leaves the block loop at once; success is now false, so
                                        // the device is never started.
                                        break;
                                    }
                                }
                            }

                        }
                        else
                        {
                            this.ReportError("EraseAll failed with error : " + eresult.ToString());
                            success = false;
                        }
                    }
                    else
                    {
                        this.ReportError("Device detected has wrong Device ID !!!");
                        success = false;
                    }

                }
                else
                {
                    this.ReportError("Connect failed with error : " + cresult.ToString());
                    success = false;
                }


                if (success)
                {
                    this.ReportInformation("Write successful");

                    // Stays in place if no result is ever polled, and is the ID shown in a failed
                    // verdict.
                    this.UniqueID = "Unknown"; // In case of failure

                    try
                    {

                        this.Status = AVG.AVGStatus.Running;
                        if (executeRAM)
                        {
                            // Run the code from RAM - will not return !!!
                            this.ReportProgress(80, "Running tests from RAM ...");
                            this.ReportInformation("Running production test from RAM ...");
                            this.Device.ExecuteCodeRAM(entrypoint, true);
                        }
                        else
                        {
                            // Exit the bootmode then go to address
                            this.ReportProgress(80, "Running tests from FLASH ...");
                            this.ReportInformation("Running production test from FLASH ...");
                            this.ExitBootloader();
                            // HardwareReset is virtual, so a derived class's reset runs here; in
                            // this class the branch taken depends on InBootloader after
                            // ExitBootloader.
                            this.HardwareReset();   // Trap fail
                        }

                        if (this.Verbose)
                        {
                            // Wait for either a timeout or the end of the test
                            int timeout = 0;
                            // A line resets timeout to 0, so the limit counts consecutive reads
                            // with no line, and a TEST COMPLETE line breaks with timeout at 0.
                            // Running out leaves timeout at 21, because the post-increment still
                            // happens on the failing check.
                            while (timeout++ < 20)
                            {
                                try
                                {
                                    // Device should produce verbose messages but there may not be any in which case we will timeout
                                    string line = this.Device.Port.ReadLine();
                                    this.ReportInformation(line);
                                    timeout = 0;
                                    if (line.Contains("TEST COMPLETE"))
                                    {
                                        break;
                                    }
                                }
                                catch (Exception e) when (e is TimeoutException)
                                {
                                    // Expect to get timeouts when no messages for a second or so
                                }
                                catch (Exception)
                                {
                                    this.ReportInformation("unexpected error !!!");
                                    // Any error other than a read timeout leaves RunProductionTest
                                    // altogether, as only LPC2xxxException is caught further out,
                                    // so Synchronized is not cleared on that path.
                                    throw;
                                }
                            }

                            // If we timed out then raise the alarm
                            if (timeout > 20)
                            {
                                this.ReportInformation("Error: Verbose test timed out, no response from device seen for " + (timeout * 2).ToString() + " seconds !!!");
                                success = false;
                            }
                        }

                        // If all went to plan, get resport-o-matic data
                        if (success)
                        {
                            // Get the production test result
                            int retry = 0;
                            byte result = 0;
                            UInt64 id = 0;

                            // Up to 20 polls, 100 ms apart; progress goes 85, 90, 95 and then
                            // stays at 99. If every poll fails, result holds whatever the last
                            // call wrote to its out parameter, and UniqueID stays Unknown.
                            while (retry++ < 20)
                            {
                                this.ReportProgress(Math.Min(80 + retry * 5, 99), "Getting results ...");

                                System.Diagnostics.Trace.Write(".");
                                if (this.GetProductionTestResult(out result, out id))
                                {
                                    // Formatted as 16 upper-case hex digits, e.g. 0x1A becomes
                                    // 000000000000001A.
                                    this.UniqueID = id.ToString("X16");
                                    break;
                                }
                                Thread.Sleep(100);
                            }

                            // Get the extended results data if available
                            this.GetExtendedResult();


                            this.ReportProgress(100, "Complete");

                            testResult = result;
                            // Only 49 counts as a pass; any other value, including one left by
                            // failed polls, is reported as a failure through TestResultString.
                            if (testResult == 49)
                            {
                                System.Diagnostics.Trace.WriteLine("TEST PASSED ... OK, ID = 0x" + this.UniqueID);
                                // The verdict is sent with progress -1, after 100 has already been
                                // reported.
                                this.ReportProgress(-1, "TEST PASSED ... OK, ID = 0x" + this.UniqueID);
                                this.ReportComplete(blockCount);
                                success = true;
                            }
                            else
                            {
                                System.Diagnostics.Trace.WriteLine("TEST FAILED : " + this.TestResultString(testResult) +
                                                                   "(0x" + testResult.ToString("X2") + "), ID = 0x" + this.UniqueID);
                                this.ReportProgress(-1, "TEST FAILED : " + this.TestResultString(testResult) +
                                                                   "(0x" + testResult.ToString("X2") + "), ID = 0x" + this.UniqueID);
                                this.ReportComplete(0);
                                success = false;
                            }
                        }
                        else
                        {
                            // Only a timed-out verbose run gets here: a failure, reported as zero.
                            this.ReportProgress(100, "Complete");
                            this.ReportComplete(0);
                        }


                    }
                    catch (LPC2xxx.LPC2xxxException e)
                    {
                        // Error was handled somewhere down the line
                        this.ReportError(e.Message);
                        // Cleared here because this early return skips the clearing at the end of
                        // the method.
                        this.Synchronized = false;
                        this.ReportComplete(0);
                        return false;
                    }

                    // ReportComplete is called again here on the success path only; a failed test
                    // has already reported zero.
                    if (success)
                    {
                        this.ReportComplete(blockCount);
                    }

                }
                else
                {
                    // A failed write still closes the report, with zero blocks.
                    this.ReportComplete(0);
                }

            }

            this.Synchronized = false;

            return success;
        }

        /// <summary>
        /// Marked obsolete as an error, so direct calls don't compile; if it is still reached, it
        /// throws.
        /// </summary>
        [Obsolete("use Flash(Quanetia.Hardware.FirmwareLoader.Default)", true)]
        public override bool Flash()
        {
            throw new Exception("Function now obsolete !!!");
        }
        
        /// <summary>
        /// Writes the image to flash only, then leaves the bootloader and resets whether or not
        /// every block was written. Connect, ID and erase failures report an error but make no
        /// ReportComplete call; with the port closed nothing is reported at all.
        /// </summary>
        public override bool Flash(FirmwareLoader.Default loader)
        {
            bool success = false;
        
            if (this.Device.IsOpen)
            {
                this.USBID = this.Device.GetUSBID();

                if (loader != null)
                {
                    loader.DeviceOpened(this.Device);
                    // The loader sees the opened device and may process the image before the
                    // code-protect value is set, so SetValue wins if both write that address.
                    loader.Process(this.decoder);
                }

                if (this.EnableCodeProtect)
                {
                    // The value goes into the decoder image before connecting, so it is part of
                    // the data written below.
                    this.decoder.SetValue(this.CodeprotectAddress, this.CodeprotectValue);
                }
        
                LPC2xxx.ConnectErrorCodes cresult = this.Device.Connect(this.Synchronized);
                if (cresult == LPC2xxx.ConnectErrorCodes.OK)
                {
                    this.ProcessorID = this.Device.ID;
                    if (this.Device.VerifyDeviceID(this.Processor))
                    {
                        LPC2xxx.EraseErrorCodes eresult = this.Device.EraseAll();
                        if (eresult == LPC2xxx.EraseErrorCodes.OK)
                        {
                            success = true;
        
                            byte[] buffer = this.decoder.GetBuffer();
                            int maxBlock = this.decoder.GetMaxBlockCount();
                            // Progress and the final count use the valid-block count, e.g. 25
                            // written of 50 shows 50.
                            int blocksToWrite = this.decoder.GetValidBlockCount();
        
                            this.ReportBeginning(blocksToWrite);
        
                            // Write all blocks that contain valid data
                            int blockCount = 0;
                            int retry = 0;
                            int fail = 0;
                            // Unlike RunProductionTest, block 0 is always a candidate and every
                            // write goes to flash.
                            for (UInt32 index = 0; index <= maxBlock; index++)
                            {
                                if (this.decoder.IsBlockValid(index))
                                {
                                    for (retry = 0; retry < 4; retry++)
                                    {
                                        LPC2xxx.WriteErrorCodes result = this.Device.WriteData(buffer, index * this.decoder.BlockSize, this.decoder.BlockSize, index * this.decoder.BlockSize);
                                        if (result == LPC2xxx.WriteErrorCodes.OK)
                                        {
                                            blockCount++;
                                            this.ReportProgress((int)(((float)blockCount / (float)blocksToWrite) * 100.0), "Writing to FLASH ... Block " + blockCount.ToString() + " of " + blocksToWrite.ToString());
                                            break;
                                        }
                                        fail++;
                                    }
                                    
                                    // Same rule as in RunProductionTest: four failures on one
                                    // block, or 20 in total, stop the write.
                                    if (retry == 4 || fail >= 20)
                                    {
                                        success = false;
                                        this.ReportError("Write to FLASH failed with Too many retry's");
                                        break;
                                    }
                                }
                            }
        
                            // Exit Boot Loader and Reboot the ECU
                            this.ExitBootloader();
                            // Runs after a failed write too; in this class, with the device still
                            // in the bootloader, this sends the timed boot command and sets
                            // resetFinishTime, which a later application-side reset waits on.
                            this.HardwareReset();
                            
                            if(success)
                            {
                                // The count matches the total given to ReportBeginning.
                                this.ReportComplete(blocksToWrite);
                            }
                            else
                            {
                                this.ReportComplete(0);
                            }
                        }
                        else
                        {
                            this.ReportError("EraseAll failed with error : " + eresult.ToString());
                            success = false;
                        }
                    }
                    else
                    {
                        this.ReportError("Device detected has wrong Device ID !!!");
                        success = false;
                    }
                }
                else
                {
                    this.ReportError("Connect failed with error : " + cresult.ToString());
                    success = false;
                }
            }
        
            return success;
        }

        /// <summary>
        /// Connects, checks the ID and erases the whole chip, reporting completion with zero blocks
        /// on success; unlike Flash, it neither leaves the bootloader nor resets.
        /// </summary>
        public override bool Erase()
        {
            bool success = false;
            
            if (this.Device.IsOpen)
            {
                LPC2xxx.ConnectErrorCodes cresult = this.Device.Connect(this.Synchronized);
                if (cresult == LPC2xxx.ConnectErrorCodes.OK)
                {
                    this.ProcessorID = this.Device.ID;
                    if (this.Device.VerifyDeviceID(this.Processor))
                    {
                        LPC2xxx.EraseErrorCodes eresult = this.Device.EraseAll();
                        if (eresult == LPC2xxx.EraseErrorCodes.OK)
                        {
                            success = true;
                            this.ReportComplete(0);
                        }
                        else
                        {
                            this.ReportError("EraseAll failed with error : " + eresult.ToString());
                            success = false;
                        }
                    }
                    else
                    {
                        this.ReportError("Device detected has wrong Device ID !!!");
                        success = false;
                    }
                }
                else
                {
                    this.ReportError("Connect failed with error : " + cresult.ToString());
                    success = false;
                }
            }
            
            return success;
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
