/*
 * Drives the serial bootloader of the parts listed in Devices through an AVGPort: commands go out
 * as text lines, and Command scans the reply lines for an expected answer. Connect must succeed
 * first, because it stores the chip ID in cpuid, and every memory operation looks up the part's
 * layout by that ID in the table InitDevices builds. With no match they throw LPC2xxxException or
 * return InvalidDevice. Flash writes pass through a fixed RAM address in this order: prepare, W,
 * uuencoded data lines, a byte-sum checksum, then C to copy. DTR or RTS is switched to reset the
 * part or select the bootloader, as ResetControl and BootloaderControl say.
 */
namespace Quanetia.Hardware.Programming
{
    using Quanetia.Hardware.Data;
    using Quanetia.IO.Ports;
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Windows.Forms;

    public class LPC2xxx
    {
        /// <summary>
        /// Fallback window in milliseconds for the Command overloads that take no timeout; it also
        /// caps the port's ReadTimeout during those calls.
        /// </summary>
        private const int DEFAULT_TIMEOUT_MS = 10;
        private AVGPort port;
        /// <summary>
        /// Crystal frequency in kHz as text: "10000" reads as 10 in ClockFrequencyMHZ and is sent
        /// unchanged during Connect.
        /// </summary>
        private string clockFrequency = "10000";
        /// <summary>
        /// Has no initializer, so it starts as ControlSignals.None, and HardwareReset and
        /// HardwareRun do nothing until ResetControl is set.
        /// </summary>
        private ControlSignals resetControl;

        /// <summary>
        /// Field initializers have already run, so ExitBootloader lowers DTR (the default
        /// BootloaderControl), while HardwareRun changes no line because resetControl is still
        /// None.
        /// </summary>
        public LPC2xxx(AVGPort.ConnectionTypes connection)
        {
            this.port = new AVGPort(connection);
            this.ExitBootloader();
            this.HardwareRun();
            this.InitDevices();
        }

        public AVGPort Port
        {
            get
            {
                return this.port;
            }
        }

        public AVGPort.ConnectionTypes ConnectionType
        {
            get
            {
                return this.port.ConnectionType;
            }
            set
            {
                this.port.ConnectionType = value;
            }
        }

        public void Close()
        {
            this.port.Close();
        }

        /// <summary>
        /// Same as Connect(false), so the "?" probe is always made.
        /// </summary>
        public ConnectErrorCodes Connect()
        {
            return this.Connect(false);
        }

        /// <summary>
        /// Runs the handshake in a fixed order, stops at the first failing step and returns its
        /// code; passing true skips the "?" probe. Echo is forced on for the later steps so echoed
        /// command lines are skipped, and it is restored to the caller's setting before the single
        /// return.
        /// </summary>
        public ConnectErrorCodes Connect(bool synchronized)
        {
            // Pre-decremented from 5, so the probe loop makes at most four tries of 250 ms each.
            int attempts = 5;
            EchoStates old_echo = this.Echo;
            ConnectErrorCodes err = ConnectErrorCodes.OK;
            // No echo of "?" is expected while probing, so echo filtering is off.
            this.Echo = EchoStates.OFF;
            while (!synchronized && ((--attempts) > 0))
            {
                if (this.Command("?", "Synchronized", 250))
                {
                    synchronized = true;
                    break;
                }
            }
            this.Echo = EchoStates.ON;
            if (synchronized)
            {
                if (this.Command("Synchronized", "OK", 1000))
                {
                    // The clock text is in kHz, so only "1000" through "14000" pass; null or
                    // unparsable text reads as 0 and gives InvalidClockFrequency.
                    if (this.ClockFrequencyMHZ >= 1 && this.ClockFrequencyMHZ <= 14)
                    {
                        if (this.Command(this.ClockFrequency, "OK", 1000))
                        {
                            // Any reply but a bare "0" within 1 s gives NotAcceptingUnlock.
                            if (this.Command("U 23130", "0", 1000))
                            {
                                // The result of the "A 0" command is not checked; Echo is then set
                                // OFF so later Command calls stop skipping lines equal to the
                                // command.
                                if (old_echo == EchoStates.OFF)
                                {
                                    this.Command("A 0", "A 0", 1000);
                                    this.Echo = EchoStates.OFF;
                                }
                                try
                                {
                                    // GetDeviceID returns the line after the "0" reply to J, and
                                    // Convert.ToUInt32 reads it as decimal text; any failure
                                    // leaves cpuid unchanged and reports FailedToGetDeviceID.
                                    this.cpuid = Convert.ToUInt32(this.GetDeviceID());
                                }
                                catch
                                {
                                    err = ConnectErrorCodes.FailedToGetDeviceID;
                                }
                            }
                            else
                            {
                                err = ConnectErrorCodes.NotAcceptingUnlock;
                            }
                        }
                        else
                        {
                            err = ConnectErrorCodes.NotAcceptingClock;
                        }
                    }
                    else
                    {
                        err = ConnectErrorCodes.InvalidClockFrequency;
                    }
                }
                else
                {
                    err = ConnectErrorCodes.NotSynchronized;
                }
            }
            else
            {
                err = ConnectErrorCodes.NotConnected;
            }
            this.Echo = old_echo;
            return err;
        }

        /// <summary>
        /// With no expected reply, Command sends and returns true at once without reading anything.
        /// </summary>
        internal bool Command(string commandString)
        {
            string ignoreResponse;
            return this.Command(commandString, null, 0, out ignoreResponse);
        }

        internal bool Command(string commandString, string expectedResponse)
        {
            string ignoreResponse;
            return this.Command(commandString, expectedResponse, DEFAULT_TIMEOUT_MS, out ignoreResponse);
        }

        internal bool Command(string commandString, string expectedResponse, out string response)
        {
            return this.Command(commandString, expectedResponse, DEFAULT_TIMEOUT_MS, out response);
        }

        internal bool Command(string commandString, string expectedResponse, int timeoutMilliseconds)
        {
            string ignoreResponse;
            return this.Command(commandString, expectedResponse, timeoutMilliseconds, out ignoreResponse);
        }

        /// <summary>
        /// Sends a command and scans reply lines until one is expectedResponse, line ending aside.
        /// A null or empty expected reply returns true right after sending.
        /// </summary>
        internal bool Command(string commandString, string expectedResponse, int timeoutMilliseconds, out string response)
        {
            response = "";

            // Drops unread input first, so a late reply to an earlier command is not taken as this
            // one's.
            this.port.Flush();

            DateTime start = DateTime.Now;

            // The "?" probe goes out without a line ending; every other command is sent with
            // WriteLine.
            if (commandString == "?")
            {
                this.port.Write(commandString);
            }
            else
            {
                this.port.WriteLine(commandString);
            }

            if (expectedResponse == null)
            {
                return true;
            }
            if (expectedResponse.Length == 0)
            {
                return true;
            }

            int oldTimeout = -1;

            // ReadTimeout is lowered to the window only when it is longer, so one ReadLine cannot
            // overrun the window; oldTimeout stays -1 when there is nothing to restore.
            if (this.port.ReadTimeout > timeoutMilliseconds)
            {
                oldTimeout = port.ReadTimeout;
                this.port.ReadTimeout = timeoutMilliseconds;
            }

            // The window is measured from now, not start, and each echoed copy of the command
            // moves now forward, so the echo does not use up the time left for the real reply.
            DateTime now = DateTime.Now;
            TimeSpan period = new TimeSpan();

            // Lines that are neither the echo nor the expected reply are dropped and reading goes
            // on; for example, an "OK" line is skipped while "0" is expected.
            while (period.TotalMilliseconds <= timeoutMilliseconds)
            {
                try
                {
                    response = this.Response();
                    TimeSpan responseTime = DateTime.Now - start;
                    if ((this.Echo == EchoStates.ON) && (response == commandString))
                    {
                        now = DateTime.Now;
                    }
                    // The whole line must match: an error code such as "10", or the offset line
                    // after a failed blank check, also contains "0".
                    else if (response.Trim() == expectedResponse)
                    {
                        if (oldTimeout != -1)
                        {
                            this.port.ReadTimeout = oldTimeout;
                        }

                        return true;
                    }
                }
                catch (Exception e)
                {
                    // A read timeout only lets the elapsed-time check run again; any other
                    // exception propagates.
                    if (!(e is TimeoutException))
                    {
                        throw;
                    }
                }

                period = DateTime.Now - now;
            }

            if (oldTimeout != -1)
            {
                port.ReadTimeout = oldTimeout;
            }

            // Reached only when the window closed with no matching line.
            return false;
        }

        /// <summary>
        /// Chip ID read by Connect; it is 0 until then, which matches no entry in devices.
        /// </summary>
        private uint cpuid;
        
        /// <summary>
        /// Keyed by part and filled by InitDevices during construction; the memory operations
        /// search it by chip ID through GetDeviceInfo.
        /// </summary>
        public Dictionary<Devices, LPC2xxxDevice> devices = new Dictionary<Devices, LPC2xxxDevice>();

        /// <summary>
        /// Every flash or RAM write must be exactly this many bytes and aligned to a multiple of
        /// it.
        /// </summary>
        private uint blocksize = 512;

        private ControlSignals bootloaderControl = ControlSignals.DTR;

        /// <summary>
        /// When ON, Command drops reply lines equal to the command just sent.
        /// </summary>
        private EchoStates echoON = EchoStates.OFF;

        public EchoStates Echo
        {
            get
            {
                return this.echoON;
            }
            set
            {
                this.echoON = value;
            }
        }

        public ControlSignals BootloaderControl
        {
            get
            {
                return this.bootloaderControl;
            }
            set
            {
                this.bootloaderControl = value;
            }
        }

        /// <summary>
        /// Raises the line BootloaderControl names and returns true; with None no line changes and
        /// the result is false.
        /// </summary>
        public bool EnterBootloader()
        {
            bool retVal = false;
            switch (bootloaderControl)
            {
                case ControlSignals.DTR:
                    port.DtrEnable = true;
                    retVal = true;
                    break;
                case ControlSignals.RTS:
                    port.RtsEnable = true;
                    retVal = true;
                    break;
                case ControlSignals.None:
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Lowers the same line EnterBootloader raises, with the same false result for None.
        /// </summary>
        public bool ExitBootloader()
        {
            bool retVal = false;
            switch (bootloaderControl)
            {
                case ControlSignals.DTR:
                    port.DtrEnable = false;
                    retVal = true;
                    break;
                case ControlSignals.RTS:
                    port.RtsEnable = false;
                    retVal = true;
                    break;
                case ControlSignals.None:
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Compares only against the part's RAM start, so any address at or above it gives true;
        /// throws when cpuid matches no part, for example before Connect.
        /// </summary>
        public bool IsInRAM(uint address)
        {
            LPC2xxxDevice deviceInfo = this.GetDeviceInfo(this.cpuid);
            if (deviceInfo != null)
            {
                if (address >= deviceInfo.RAMStartAddress)
                {
                    return true;
                }
                return false;
            }
            throw new LPC2xxxException("Unknown device !!");
        }

        public uint RAMStartAddress()
        {
            LPC2xxxDevice deviceInfo = this.GetDeviceInfo(this.cpuid);
            if (deviceInfo != null)
            {
                return deviceInfo.RAMStartAddress;
            }
            throw new LPC2xxxException("Unknown device !!");
        }

        public uint FLASHStartAddress()
        {
            LPC2xxxDevice deviceInfo = this.GetDeviceInfo(this.cpuid);
            if (deviceInfo != null)
            {
                return deviceInfo.FLASHStartAddress;
            }
            throw new LPC2xxxException("Unknown device !!");
        }

        /// <summary>
        /// Sends G with the address in decimal and the letter A. When bExpectResult is false the
        /// expected reply is null, so Command returns true right after sending and this never
        /// throws.
        /// </summary>
        public void ExecuteCode(uint Address, bool bExpectResult)
        {
            if (!this.Command("G " + Address.ToString() + " A", bExpectResult ? "0" : null, 1000))
            {
                throw new LPC2xxxException("ARM did not accept GO command");
            }
        }

        /// <summary>
        /// Address is an offset added to the part's RAM start; when cpuid matches no part the
        /// method returns without sending anything.
        /// </summary>
        public void ExecuteCodeRAM(uint Address, bool bExpectResult)
        {
            LPC2xxxDevice deviceInfo = this.GetDeviceInfo(this.cpuid);
            if (deviceInfo != null)
            {
                uint ramAddress = deviceInfo.RAMStartAddress + Address;
                if (!this.Command("G " + ramAddress.ToString() + " A", bExpectResult ? "0" : null, 1000))
                {
                    throw new LPC2xxxException("ARM did not accept GO command");
                }
            }
        }

        /// <summary>
        /// Sector numbers at or past FlashSectors return InvalidSector before anything is sent.
        /// Prepare (P) and erase (E) name the one sector as both start and end; prepare waits up to
        /// 1 s and erase up to 10 s.
        /// </summary>
        public EraseErrorCodes EraseSector(int sector)
        {
            LPC2xxxDevice deviceInfo = this.GetDeviceInfo(this.cpuid);
            if (deviceInfo != null)
            {
                if (sector >= deviceInfo.FlashSectors)
                {
                    return EraseErrorCodes.InvalidSector;
                }
                if (!this.Command("P " + sector.ToString() + " " + sector.ToString(), "0", 1000))
                {
                    return EraseErrorCodes.NotAcceptingPrepare;
                }
                if (!this.Command("E " + sector.ToString() + " " + sector.ToString(), "0", 10000))
                {
                    return EraseErrorCodes.NotAcceptingErase;
                }
                return EraseErrorCodes.OK;
            }
            return EraseErrorCodes.InvalidDevice;
        }

        /// <summary>
        /// One prepare and one erase cover sectors 0 through FlashSectors - 1, for example 0
        /// through 16 on a 17-sector part.
        /// </summary>
        public EraseErrorCodes EraseAll()
        {
            Console.WriteLine("Erasing All...");
            LPC2xxxDevice deviceInfo = this.GetDeviceInfo(this.cpuid);
            if (deviceInfo != null)
            {

                int last = deviceInfo.FlashSectors - 1;

                Console.WriteLine(deviceInfo.FlashSectors + " sectors to erase");

                if (!this.Command("P 0 " + last.ToString(), "0", 1000))
                {
                    return EraseErrorCodes.NotAcceptingPrepare;
                }
                if (!this.Command("E 0 " + last.ToString(), "0", 10000))
                {
                    return EraseErrorCodes.NotAcceptingErase;
                }

                // Blank check from sector 1 to the last sector; any reply but a bare "0" within 10
                // s gives SectorNotBlank.
                if (!this.Command("I 1 " + last.ToString(), "0", 10000))
                {
                    return EraseErrorCodes.SectorNotBlank;
                }

                return EraseErrorCodes.OK;

            }
            return EraseErrorCodes.InvalidDevice;

        }

        /// <summary>
        /// Any exception from the port gives 0, so 0 also means the UID could not be read.
        /// </summary>
        public ulong GetUSBID()
        {
            try
            {
                return this.port.GetUID();
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// The ID arrives on the line after the "0" status, so it is read with a plain Response
        /// call once Command has consumed the status.
        /// </summary>
        internal string GetDeviceID()
        {
            if (!this.Command("J", "0", 1000))
            {
                throw new LPC2xxxException("ARM did not accept Get Chip ID command");
            }
            return this.Response();
        }

        /// <summary>
        /// Scans the values linearly by chip ID rather than by key and returns null when none
        /// match; callers turn null into an exception or InvalidDevice.
        /// </summary>
        private LPC2xxxDevice GetDeviceInfo(uint id)
        {
            foreach (LPC2xxxDevice device in this.devices.Values)
            {
                if (device.ID == id)
                    return device;
            }
            return null;
        }

        /// <summary>
        /// True only when the named part is in the table and its ID equals the one Connect read.
        /// </summary>
        public bool VerifyDeviceID(Devices device)
        {
            LPC2xxxDevice deviceInfo;
            if (this.devices.TryGetValue(device, out deviceInfo) && deviceInfo != null && deviceInfo.ID == this.cpuid)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the known parts' flash sector-size maps, and the constructor arguments include
        /// the ID the bootloader reports.
        /// </summary>
        private void InitDevices()
        {
            int i;
            List<int> lpc2129Sectors = new List<int>();
            for (i = 0; i < 17; i++)
            {
                lpc2129Sectors.Add(0x2000);
            }
            // Sectors 8 and 9 are 64 KB and the rest are 8 KB, so the 17 sectors hold 248 KB.
            lpc2129Sectors[8] = 0x10000;
            lpc2129Sectors[9] = 0x10000;
            // Sectors 0–7 and 22–27 are 4 KB, and 8–21 are 32 KB: 28 sectors, 504 KB in all.
            List<int> lpc2388Sectors = new List<int>();
            for (i = 0; i < 8; i++)
            {
                lpc2388Sectors.Add(0x1000);
            }
            for (i = 8; i < 22; i++)
            {
                lpc2388Sectors.Add(0x8000);
            }
            for (i = 22; i < 28; i++)
            {
                lpc2388Sectors.Add(0x1000);
            }
            // Same layout but ending at sector 26: 27 sectors, 500 KB.
            List<int> lpc2468Sectors = new List<int>();
            for (i = 0; i < 8; i++)
            {
                lpc2468Sectors.Add(0x1000);
            }
            for (i = 8; i < 22; i++)
            {
                lpc2468Sectors.Add(0x8000);
            }
            for (i = 22; i < 27; i++)
            {
                lpc2468Sectors.Add(0x1000);
            }
            // Clearing first lets a repeat call rebuild the table instead of throwing on duplicate
            // keys from Add.
            this.devices.Clear();
            // The fifth argument equals each list's length: 17, 17, 28 and 27.
            this.devices.Add(Devices.LPC2129, new LPC2xxxDevice("LPC2129", 0x0201FF13, 256, 16, 17, 0x2000, lpc2129Sectors));
            // LPC2292 gets the same list object as LPC2129, so both entries share one sector map.
            this.devices.Add(Devices.LPC2292, new LPC2xxxDevice("LPC2292", 0x0401FF13, 256, 16, 17, 0x2000, lpc2129Sectors));
            this.devices.Add(Devices.LPC2388, new LPC2xxxDevice("LPC2388", 0x1800FF35, 512, 96, 28, 0x1000, lpc2388Sectors));
            this.devices.Add(Devices.LPC2468, new LPC2xxxDevice("LPC2468", 0x0603FF35, 512, 96, 27, 0x1000, lpc2468Sectors));
        }

        public bool IsOpen
        {
            get
            {
                return this.port.IsOpen;
            }
        }

        /// <summary>
        /// Formats cpuid as eight upper-case hex digits, for example "0x0201FF13" for the LPC2129
        /// entry; 0 gives "Unknown".
        /// </summary>
        public string ID
        {
            get
            {
                if (this.cpuid == 0)
                {
                    return "Unknown";
                }
                return ("0x" + this.cpuid.ToString("X8"));
            }
        }

        public string LastError
        {
            get
            {
                return this.lastError;
            }
            set
            {
                this.lastError = value;
            }
        }

        /// <summary>
        /// Holds the ResetControl line high for 500 ms, drops it and waits another 500 ms, so each
        /// call blocks about one second; with None it returns false at once.
        /// </summary>
        public bool HardwareReset()
        {
            bool retVal = false;
            switch (this.resetControl)
            {
                case ControlSignals.DTR:
                    port.DtrEnable = true;
                    Thread.Sleep(500);
                    port.DtrEnable = false;
                    Thread.Sleep(500);
                    retVal = true;
                    break;
                case ControlSignals.RTS:
                    port.RtsEnable = true;
                    Thread.Sleep(500);
                    port.RtsEnable = false;
                    Thread.Sleep(500);
                    retVal = true;
                    break;
                case ControlSignals.None:
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Only drops the reset line, releasing the part without a pulse.
        /// </summary>
        public bool HardwareRun()
        {
            bool retVal = false;
            switch (this.resetControl)
            {
                case ControlSignals.DTR:
                    port.DtrEnable = false;
                    retVal = true;
                    break;
                case ControlSignals.RTS:
                    port.RtsEnable = false;
                    retVal = true;
                    break;
                case ControlSignals.None:
                    break;
            }

            return retVal;
        }

        private string lastError = string.Empty;

        /// <summary>
        /// Writes the whole array, so only a 512-byte array passes the block-size check.
        /// </summary>
        public WriteErrorCodes WriteData(byte[] data, uint address)
        {
            return this.WriteData(data, 0, (uint)data.Length, address);
        }

        public string ClockFrequency
        {
            get
            {
                return this.clockFrequency;
            }
            set
            {
                this.clockFrequency = value;
            }
        }

        /// <summary>
        /// Treats ClockFrequency as kHz: "10000" gives 10 and "12000" gives 12; null or unparsable
        /// text gives 0.
        /// </summary>
        public float ClockFrequencyMHZ
        {
            get 
            {
                float value = 0;
                if (this.clockFrequency == null)
                    return 0;
                try
                {
                    value = float.Parse(ClockFrequency);
                    value /= 1000;
                }
                catch
                {
                    value = 0;
                }
                return value;
            }
        }

        /// <summary>
        /// Uuencodes len bytes from start. Each group of 3 bytes becomes four 6-bit values plus
        /// 0x20, and a result of 0x20 is sent as 0x60 so the line holds no spaces. For example,
        /// 0x43 0x61 0x74 give 16, 22, 5 and 52, which is "0V%T". A last group of one or two bytes
        /// is padded with zeros and still yields four characters.
        /// </summary>
        internal string encodeString(byte[] Array, int start, int len)
        {
            byte[] inBuff = new byte[3];
            byte[] outBuff = new byte[4];

            string code = "";

            for (int i = start; i < start + len; i += 3)
            {
                inBuff[0] = Array[i];

                if ((i + 1) < (start + len))
                    inBuff[1] = Array[i + 1];
                else
                    inBuff[1] = 0x00;

                if ((i + 2) < (start + len))
                    inBuff[2] = Array[i + 2];
                else
                    inBuff[2] = 0x00;

                outBuff[0] = (byte)((inBuff[0] / 4) + 0x20);
                outBuff[1] = (byte)((inBuff[0] % 4 * 16) + (inBuff[1] / 16) + 0x20);
                outBuff[2] = (byte)((inBuff[1] % 16 * 4) + (inBuff[2] / 64) + 0x20);
                outBuff[3] = (byte)((inBuff[2] % 64) + 0x20);

                if (outBuff[0] == 0x20)
                    outBuff[0] = 0x60;

                if (outBuff[1] == 0x20)
                    outBuff[1] = 0x60;

                if (outBuff[2] == 0x20)
                    outBuff[2] = 0x60;

                if (outBuff[3] == 0x20)
                    outBuff[3] = 0x60;

                code += (char)outBuff[0];
                code += (char)outBuff[1];
                code += (char)outBuff[2];
                code += (char)outBuff[3];
            }

            return code;
        }

        public string ReadLine()
        {
            return this.port.ReadLine();
        }

        public void Write(string buffer)
        {
            this.port.Write(buffer);
        }

        public void Write(byte[] buffer)
        {
            this.port.Write(buffer);
        }

        public void Flush()
        {
            this.port.Flush();
        }

        /// <summary>
        /// Reads one raw byte; a failed read and a received 0 byte both return 0.
        /// </summary>
        public byte GetResult()
        {
            byte[] res = new byte[1];
            res[0] = 0;
            try
            {
                this.port.Read(res, 0, 1);
            }
            catch
            {
            }
            return res[0];
        }

        /// <summary>
        /// Reads one line under the port's current ReadTimeout.
        /// </summary>
        internal string Response()
        {
            return this.port.ReadLine();
        }

        /// <summary>
        /// Lowers ReadTimeout the same way Command does, so ReadLine waits at most
        /// timeoutMilliseconds; a larger value leaves the port's timeout as it is.
        /// </summary>
        internal string Response(int timeoutMilliseconds)
        {
            string response = "";

            int oldTimeout = -1;

            if (this.port.ReadTimeout > timeoutMilliseconds)
            {
                oldTimeout = port.ReadTimeout;
                this.port.ReadTimeout = timeoutMilliseconds;
            }

            response = this.port.ReadLine();

            if (oldTimeout != -1)
            {
                port.ReadTimeout = oldTimeout;
            }
            return response;
        }

        public ControlSignals ResetControl
        {
            get
            {
                return this.resetControl;
            }
            set
            {
                this.resetControl = value;
            }
        }

        /// <summary>
        /// Sets the port name and baud before opening; the other overload selects the device by its
        /// identifier string instead.
        /// </summary>
        public bool Open(string commport, int commbaud)
        {
            this.port.CommPort = commport;
            this.port.CommBaud = commbaud;
            return this.port.Open();
        }

        public bool Open(string usbid)
        {
            this.port.DeviceString = usbid;
            return this.port.Open();
        }

        /// <summary>
        /// Switches RTS directly, regardless of ResetControl and BootloaderControl.
        /// </summary>
        public bool RTS
        {
            get
            {
                return this.port.RtsEnable;
            }
            set
            {
                this.port.RtsEnable = value;
            }
        }

        /// <summary>
        /// Three checks run in this order and return before anything is sent: length must equal
        /// blocksize (512), the slice must fit in data, and the flash address must be a multiple of
        /// 512. For example, 0x2000 passes and 0x2100 fails with ByteBoundryError.
        /// </summary>
        public WriteErrorCodes WriteData(byte[] data, uint startpos, uint length, uint address)
        {
            LPC2xxxDevice deviceInfo = this.GetDeviceInfo(this.cpuid);
            if (deviceInfo != null)
            {
                int last = deviceInfo.FlashSectors-1;

                if (length != this.blocksize)
                {
                    LastError = "Must write " + this.blocksize.ToString() + " bytes in one go";
                    return WriteErrorCodes.BlockSizeMismatch;
                }
                if ((startpos + length) > data.Length)
                {
                    LastError = "Invalid buffer position";
                    return WriteErrorCodes.InvalidBufferPosition;
                }
                if ((address % this.blocksize) != 0)
                {
                    LastError = "Must write to " + this.blocksize.ToString() + " bytes boundry";
                    return WriteErrorCodes.ByteBoundryError;
                }

                // Byte sum sent as the checksum after the data; even 512 bytes of 0xFF only reach
                // 130560, well inside a uint.
                uint crc = 0;
                for (uint i = startpos; i < (startpos + length); i++)
                {
                    crc += data[i];
                }

                // Prepares every sector, 0 through the last, not just the one that holds address.
                if (!this.Command("P 0 " + last.ToString(), "0", 1000))
                {
                    LastError = "Command = P 0 " + last.ToString();
                    return WriteErrorCodes.NotAcceptingPrepare;
                }

                // The data is written to this fixed address, and the C command below copies from
                // the same address into flash.
                if (!this.Command("W 1073742336 " + length.ToString(), "0", 1000))
                {
                    LastError = "Command = W 1073742336 " + length.ToString();
                    return WriteErrorCodes.NotAcceptingWriteMemory;
                }

                List<string> lines = new List<string>();
                // At most 45 bytes per line: 512 bytes make eleven 45-byte lines, each led by 'M'
                // (45 + 32), then a last line of 17 bytes led by '1'.
                for (int i = 0; i < length; i += 45)
                {
                    int bytes = Math.Min(((int)length - i), 45);

                    lines.Add(UUENCODE((byte)bytes) + this.encodeString(data, (int)(i + startpos), bytes));
                }

                foreach (string line in lines)
                {
                    // Data lines are sent without waiting for replies; only the checksum line is
                    // checked.
                    this.Command(line);
                }

                if (!this.Command(crc.ToString(), "OK", 1000))
                {
                    LastError = "Checksum = " + crc.ToString();
                    return WriteErrorCodes.NotAcceptingWriteData;
                }

                // Copies blocksize bytes from the fixed RAM address to the flash address; it
                // relies on the prepare above.
                if (!this.Command("C " + address.ToString() + " 1073742336 " + this.blocksize, "0", 1000))
                {
                    LastError = "Command = C " + address.ToString() + " 1073742336 " + this.blocksize;
                    return WriteErrorCodes.NotAcceptingWriteFlash;
                }
                // Cleared only on success; InvalidDevice leaves the previous LastError as it was.
                LastError = "";

                return WriteErrorCodes.OK;

            }
            return WriteErrorCodes.InvalidDevice;
        }

        /// <summary>
        /// Address is an offset from the RAM start. An unknown part returns InvalidDevice without
        /// writing anything.
        /// </summary>
        public WriteErrorCodes WriteRAMData(byte[] data, uint startpos, uint length, uint address)
        {
            LPC2xxxDevice deviceInfo = this.GetDeviceInfo(this.cpuid);
            if (deviceInfo != null)
            {
                uint ramAddress = deviceInfo.RAMStartAddress + address;

                if (length != this.blocksize)
                {
                    return WriteErrorCodes.BlockSizeMismatch;
                }
                if ((startpos + length) > data.Length)
                {
                    return WriteErrorCodes.InvalidBufferPosition;
                }
                // Alignment is checked on the RAM start plus the offset, not on the offset alone.
                if ((ramAddress % this.blocksize) != 0)
                {
                    return WriteErrorCodes.ByteBoundryError;
                }

                uint crc = 0;
                for (uint i = startpos; i < (startpos + length); i++)
                {
                    crc += data[i];
                }

                // Unlike WriteData there is no prepare or copy step, so the data stays in RAM at
                // ramAddress.
                if (!this.Command("W " + ramAddress.ToString() + " " + length.ToString(), "0", 1000))
                {
                    return WriteErrorCodes.NotAcceptingWriteMemory;
                }

                for (int i = 0; i < (int)length; i += 45)
                {
                    int bytes = Math.Min(((int)length - i), 45);
                    string line = UUENCODE((byte)bytes) + this.encodeString(data, (int)(i + startpos), bytes);
                    this.Command(line);
                }

                // This is the only failure here that sets LastError; the earlier returns leave it
                // unchanged.
                if (!this.Command(crc.ToString(), "OK", 1000))
                {
                    LastError = "Checksum = " + crc.ToString();
                    return WriteErrorCodes.NotAcceptingWriteData;
                } 
                return WriteErrorCodes.OK;
            }
            return WriteErrorCodes.InvalidDevice;
        }

        /// <summary>
        /// Gives the length character of a uuencoded line: 0 becomes '`' and any other count
        /// becomes count + 32, for example 45 gives 'M'.
        /// </summary>
        internal char UUENCODE(byte b)
        {
            char temp;
            if (b == 0)
            {
                temp = '`';
            }
            else
            {
                temp = (char)(b + 32);
            }
            return temp;
        }

        /// <summary>
        /// Returned by Connect; each value other than OK names the handshake step that failed.
        /// </summary>
        public enum ConnectErrorCodes
        {
            OK,
            NotConnected,
            NotSynchronized,
            NotAcceptingClock,
            NotAcceptingUnlock,
            FailedToGetDeviceID,
            InvalidClockFrequency
        }

        /// <summary>
        /// Selects which modem-control line drives reset or bootloader selection; None leaves both
        /// lines untouched.
        /// </summary>
        public enum ControlSignals
        {
            None,
            DTR,
            RTS
        }

        /// <summary>
        /// Keys of devices; Unknown has no entry.
        /// </summary>
        public enum Devices
        {
            Unknown,
            LPC2129,
            LPC2292,
            LPC2388,
            LPC2468
        }

        /// <summary>
        /// ON makes Command skip reply lines equal to the command sent.
        /// </summary>
        public enum EchoStates
        {
            ON,
            OFF
        }

        /// <summary>
        /// SectorNotBlank comes only from EraseAll's blank check, and InvalidSector only from
        /// EraseSector.
        /// </summary>
        public enum EraseErrorCodes
        {
            OK,
            NotAcceptingPrepare,
            NotAcceptingErase,
            InvalidDevice,
            InvalidSector,
            SectorNotBlank
        }

        /// <summary>
        /// Keeps the text given to the constructor in ErrorMessage.
        /// </summary>
        public class LPC2xxxException : Exception
        {
            private readonly string errorMessage;

            public LPC2xxxException(string message)
            {
                this.errorMessage = message;
            }

            public string ErrorMessage
            {
                get
                {
                    return this.errorMessage;
                }
            }
        }

        /// <summary>
        /// Returned by WriteData and WriteRAMData; BlockSizeMismatch, InvalidBufferPosition and
        /// ByteBoundryError come from input checks made before any serial traffic.
        /// </summary>
        public enum WriteErrorCodes
        {
            OK,
            BlockSizeMismatch,
            InvalidBufferPosition,
            ByteBoundryError,
            NotAcceptingPrepare,
            NotAcceptingWriteMemory,
            NotAcceptingWriteData,
            NotAcceptingWriteFlash,
            InvalidDevice
        }
    }
}
