namespace Quanetia.Hardware.Programming
{
    using System;
    using System.Threading;
    using Quanetia.IO.Ports;
    using Quanetia.Hardware;
    using Quanetia.Hardware.Data;
    using Quanetia.Hardware.Intel;
    using Quanetia.Hardware.Protocols;

    /// <summary>
    /// Base for a unit flashed and tested through an LPC2xxx device over RS232 or USB. Derived
    /// classes supply flashing, erasing, device info and the production test.
    /// </summary>
    public abstract class AVG
    {
        /// <summary>
        /// Application type
        /// </summary>
        public enum ApplicationTypes
        {
            /// <summary>
            /// To run the AVG as a production tester
            /// </summary>
            ProductionTester,
            /// <summary>
            /// To run on a windows PC, where the RTS has been re-mapped, you must set the application type to this, this is the default state
            /// </summary>
            WindowsApplication
        }
        /// <summary>
        /// LED STate For production test only
        /// </summary>
        public enum LEDStates
        {
            Flash,
            Red,
            Green,
        }

        /// <summary>
        /// Status of the AVG
        /// </summary>
        public enum AVGStatus
        {
            Idle,
            Flashing,
            Running
        }

        // internal values
        private bool inBootloader = false;

        protected HexDecoder decoder = new HexDecoder();

        /// <summary>
        /// Avalible baud rates on this MCS
        /// </summary>
        public int[] BaudRates = new int[] { };

        private ApplicationTypes application = ApplicationTypes.WindowsApplication;

        /// <summary>
        /// Code protection is on by default; LoadFile then writes CodeprotectValue at
        /// CodeprotectAddress in the image.
        /// </summary>
        private bool enableCodeProtect = true;

        private string proteusDeviceName = "";

        protected AVGDeviceInfo deviceInfo;
        private string filename = string.Empty;
        private string productSeries = "Unknown";
        protected uint serialNumber = 0; // to be derived from the device info structure and the derived class then that.
        private uint configuration = 0;
        private uint releaseTestConfiguration = 0;
        private LPC2xxx.Devices processor;
        private string processorClock = "10000";
        private string processorid = "Unknown";
        private string uniqueID = "Unknown";
        private ulong usbID = 0;
        private string gmid = "Unknown";
        private string imei = "Unknown";
        private string imsi = "Unknown";
        private string phoneNumber = "Unknown";
        private string gpsVersion = "Unknown";
        private string gprsVersion = "Unknown";
        private IProtocol protocol;
        private LPC2xxx device;

        /// <summary>
        /// Default codeprotected address of the 3000 in circuit programming algorithm
        /// </summary>
        private uint codeprotectAddress = 0x1FC;

        /// <summary>
        /// Default codeprotected value (0x87654321)
        /// </summary>
        private uint codeprotectValue = 0x87654321;

        // possible status (read only from other classes)
        private bool synchronized = false;

        /// <summary>
        /// Defaults to 38400
        /// </summary>
        public int DefaultProgrammingBaudRate
        {
            get
            {
                return defaultProgrammingBaudRate;
            }
            protected set
            {
                defaultProgrammingBaudRate = value;
            }
        }
        private int defaultProgrammingBaudRate = 38400;

        /// <summary>
        /// Baud rate to use when programming this class, defaulted to the DefaultProgrammingBaudRate.
        /// This can be overridden if we are sure that we wish to modify the baud rate when
        /// Flashing.
        /// </summary>
        public int ProgrammingBaudRate
        {
            get
            {
                return programmingBaudRate;
            }
            set
            {
                programmingBaudRate = value;
            }
        }
        private int programmingBaudRate = 38400;

        private AVGStatus status = AVGStatus.Idle;

        /// <summary>
        /// Reading status implies that the AVG is in the flashing process or production otherwise
        /// it is just idle
        /// </summary>
        public AVGStatus Status { get { return status; } protected set { status = value; } }

        /// <summary>
        /// Setting to apply on resolution of the application, ProductionTester (linearize HW)
        /// anything else is just a windows application (RTS can be used as additional I/O)
        /// </summary>
        public ApplicationTypes Application
        {
            get
            {
                return application;
            }
            set
            {
                application = value;

                // Show a nasty error message on setting of test mode and perform a check
                // on the RTS on the serial port being used for AVGEthernet, reasons why?
                // alrwihgt the sky won't fall...
                if (application == ApplicationTypes.ProductionTester)
                {
                    if (Device != null)
                    {
                        if ((Device.BootloaderControl == LPC2xxx.ControlSignals.RTS) ||
                            (Device.ResetControl == LPC2xxx.ControlSignals.RTS))
                        {
                            throw new Exception("RTS Control signal used by AVG for hardware control !!!, and is required by production test rig status LED. Doh!!");
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Device information returned during initial communication with the device.
        /// </summary>
        public AVGDeviceInfo AVGDeviceInfo { get { return deviceInfo; } }

        /// <summary>
        /// Set to true so that code protection is in place when flashing.
        /// </summary>
        public bool EnableCodeProtect
        {
            get
            {
                return enableCodeProtect;
            }
            set
            {
                enableCodeProtect = value;
            }
        }

        /// <summary>
        /// Proteus device name, used for simulating with Proteus and VSM.
        /// </summary>
        public string ProteusDeviceName
        {
            get
            {
                return proteusDeviceName;
            }
            set
            {
                proteusDeviceName = value;
            }
        }

        /// <summary>
        /// This is the serial number of the AVG being flashed, it is sent to the device
        /// during the flashing process.
        /// </summary>
        public uint SerialNumber
        {
            get
            {
                return serialNumber;
            }
            set
            {
                serialNumber = value;
            }
        }

        /// <summary>
        /// Use this to store the configuration of the unit to reflect the hardware
        /// attached, some unit don't need this property but most Verify the number of
        /// channels installed on the AVG to ensure the correct algorithm is loaded.
        /// </summary>
        public uint Configuration
        {
            get
            {
                return configuration;
            }
            set
            {
                configuration = value;
            }
        }

        /// <summary> 
        /// Release test configuration refelcts test that SHOULD pass
        /// and test that SHOULD NOT pass for which the HW is set
        /// </summary>
        public uint ReleaseTestConfiguration
        {
            get
            {
                return this.releaseTestConfiguration;
            }
            set
            {
                this.releaseTestConfiguration = value;
            }
        }

        /// <summary>
        /// File to flash to this AVG
        /// </summary>
        public string Filename
        {
            get
            {
                return filename;
            }
            set
            {
                filename = value;
            }
        }
        /// <summary>
        /// This is derived from the WSP/DSP series used during the flashing process, we should
        /// be able to validate via the .dat file read the correct device series.
        /// </summary>
        public string ProductSeries { get { return productSeries; } protected set { productSeries = value; } }

        /// <summary>
        /// Device used in the programming process
        /// </summary>
        public LPC2xxx.Devices Processor { get { return processor; } protected set { processor = value; } }

        /// <summary>
        /// Processor clock in KHz
        /// </summary>
        public string ProcessorClock { get { return processorClock; } protected set { processorClock = value; } }

        /// <summary>
        /// Processor ID (Device Lookup)
        /// </summary>
        public string ProcessorID { get { return processorid; } protected set { processorid = value; } }

        /// <summary>
        /// Unique ID of the processor
        /// </summary>
        public string UniqueID { get { return uniqueID; } protected set { uniqueID = value; } }

        /// <summary>
        /// Raw USB ID retrieved from descriptors
        /// </summary>
        public ulong USBID { get { return usbID; } protected set { usbID = value; } }

        /// <summary>
        /// This is currently used with the PHOENIX PRO only, caching the GMID readings
        /// for transfer to other interested queries and reports
        /// </summary>
        public string GMID { get { return gmid; } set { gmid = value; } }

        /// <summary>
        /// This is currently used with the PHOENIX PRO only, caching the IMEI readings
        /// for transfer to other interested queries and reports
        /// </summary>
        public string IMEI { get { return imei; } set { imei = value; } }

        /// <summary>
        /// This is currently used with the PHOENIX PRO only, caching the IMSI readings
        /// for transfer to other interested queries and reports
        /// </summary>
        public string IMSI { get { return imsi; } set { imsi = value; } }

        /// <summary>
        /// This is currently used with the PHOENIX PRO only, caching the phone number
        /// readings for transfer to other interested queries and reports
        /// </summary>
        public string PhoneNumber { get { return phoneNumber; } set { phoneNumber = value; } }

        /// <summary>
        /// This is currently used with the PHOENIX PRO only, caching the GPS version readings
        /// for transfer to other interested queries and reports
        /// </summary>
        public string GpsVersion { get { return gpsVersion; } set { gpsVersion = value; } }

        /// <summary>
        /// This is currently used with the PHOENIX PRO only, caching the GPRS version readings
        /// for transfer to other interested queries and reports
        /// </summary>
        public string GprsVersion { get { return gprsVersion; } set { gprsVersion = value; } }

        /// <summary>
        /// This is the protocol being used during the flashing process
        /// </summary>
        public IProtocol Protocol { get { return protocol; } set { protocol = value; } }

        /// <summary>
        /// This holds the connected Programmer Device for the functions used
        /// during the flashing process, if this device ends up being a PC then
        /// you must pass the correct port to open.
        /// </summary>
        public LPC2xxx Device { get { return device; } set { device = value; } }

        /// <summary>
        /// Codeprotect address on Flashing.
        /// </summary>
        public uint CodeprotectAddress { get { return codeprotectAddress; } set { codeprotectAddress = value; } }

        /// <summary>
        /// Codeprotect Value on Flashing.
        /// </summary>
        public uint CodeprotectValue { get { return codeprotectValue; } set { codeprotectValue = value; } }

        /// <summary>
        /// This is set true when we are all happy with the board and we are able to
        /// communicate with it.
        /// </summary>
        public bool Synchronized { get { return synchronized; } set { synchronized = value; } }

        /// <summary>
        /// Return test strings
        /// </summary>
        /// <param name="resultCode"></param>
        /// <returns></returns>
        public string TestResultString(int resultCode)
        {
            // The codes are compared with character values, so the board reports results as ASCII:
            // '1' (49) is a pass, and '2' onward through 'O' name the failing subsystem. Passing
            // the digit 1 rather than the character '1' gives "Unknown !!!".
            switch (resultCode)
            {
                case '1': return "Passed";
                case '2': return "SPI";
                case '3': return "K-Line/Ignition";
                case '4': return "CAN";
                case '5': return "LED";
                case '6': return "Config Links Incorrect";
                case '7': return "VBAT Out of Range";
                case '8': return "Internal Test Firmware Fault";
                case '9': return "Atmel";
                case ':': return "Atmel J1850";
                case ';': return "Atmel J1708";
                case '<': return "Atmel RS232";
                case '=': return "SD/MMC Card";
                case '>': return "L-Line";
                case '?': return "Enfora";
                case '@': return "5v PSU";
                case 'A': return "Modem PSU";
                case 'B': return "GPS";
                case 'C': return "GPRS";
                case 'D': return "GPRS CLI";
                case 'E': return "GPRS SIM";
                case 'F': return "GPRS SIM Lock";
                case 'G': return "Accelerometer";
                case 'H': return "Atmel Temp Sensor";
                case 'I': return "USB";
                case 'J': return "Digital I/O #1";
                case 'K': return "Analog I/O #1";
                case 'L': return "Analog I/O #2";
                case 'M': return "Analog I/O #3";
                case 'N': return "Digital I/O #2";
                case 'O': return "Auxiliary VBAT output";
                default: return "Unknown !!!";
            }
        }

        // Abstract functions
        /// <summary>
        /// Test interface that will issue a run command to the program with a entrypoint
        /// Note: Programming arguments must be specified via the decoders
        /// </summary>
        /// <param name="entrypoint">Execution address transferr from</param>
        /// <param name="testResult">Test result</param>
        /// <returns></returns>
        public abstract bool RunProductionTest(uint entrypoint, ref byte testResult);

        /// <summary>
        /// Extended production test result
        /// </summary>
        /// <returns>Extended production test</returns>
        public abstract bool GetExtendedResult();

        /// <summary>
        /// Method to flash, depending upon the embedded resource that is loaded.
        /// </summary>
        /// <returns>true on success false otherwise</returns>
        [Obsolete("use Flash(Quanetia.Hardware.FirmwareLoader.Default)", true)]
        public abstract bool Flash();

        /// <summary>
        /// Method to flash, depending upon the embedded resource that is loaded.
        /// </summary>
        /// <param name="loader">Firmware type to perform the flash with</param>
        /// <returns>true on success false otherwise</returns>
        public abstract bool Flash(FirmwareLoader.Default loader);

        /// <summary>
        /// Method to flash, depending upon the embedded resource that is loaded.
        /// </summary>
        /// <returns>true on success false otherwise</returns>
        public abstract bool Erase();

        /// <summary>
        /// Arbitrary scope function to get information about the device, they will
        /// need to pass a structure to get the required information
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public abstract bool GetDeviceInfo(out AVGDeviceInfo info);

        /// <summary>
        /// Identify if the unit supports identify abilities.
        /// </summary>
        /// <returns>True for supported false otherwise</returns>
        public abstract bool IsIdentifySupported();

        /// <summary>
        /// Abritrary units must provide this mthod if the unit supports the
        /// Identify() flash
        /// </summary>
        /// <param name="uniqueid">Unique ID of the unit</param>
        /// <returns></returns>
        public abstract bool Identify(out string uniqueid);

        /// <summary>
        /// Default constructor
        /// </summary>
        public AVG()
        {
            /// Reset to some sane default of some phantom processor
            decoder.BufferSize = 1048576;
        }

        /// <summary>
        /// Utility function that will open the device and try the
        /// various BaudRate and availalbe on the device and return
        /// true when an opertaion is successful.
        /// </summary>
        /// <param name="port">Port to open</param>
        /// <returns>true on success, false otherwise</returns>
        public virtual bool OpenAutoBaudGetAttention(string port)
        {
            // Tries every baud in BaudRates in order, reopening at each one and stopping at the
            // first that answers "AT" with "OK" within 1000 ms. An empty BaudRates returns false
            // and leaves the port closed.
            foreach (int baud in BaudRates)
            {
                Close();
                Open(port, baud);

                if (Command("AT", "OK", 1000))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Utility function that will open the device and try the various BaudRate and availalbe
        /// on the device and return true when an opertaion is successful.
        /// </summary>
        /// <param name="port">Port to open</param>
        /// <returns>true on success, false otherwise</returns>
        public virtual bool OpenAutoBaud(string port)
        {
            // Same search as OpenAutoBaudGetAttention, but a successful GetDeviceInfo is the proof
            // of contact and it fills deviceInfo. A failed attempt may still overwrite deviceInfo
            // through the out parameter.
            foreach (int baud in BaudRates)
            {
                Close();
                Open(port, baud);

                if (GetDeviceInfo(out deviceInfo))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Arbitrary interface that will open the unit attached to the PC (only valid if
        /// the unit is attached via the PC
        /// </summary>
        /// <param name="port">Port to open</param>
        /// <param name="baud">Baud rate to open the port at</param>
        /// <returns>true on success, false otherwise</returns>
        public virtual bool Open(string port, int baud)
        {
            // Any new open drops the synchronized state; ConnectForFlash must be called again
            // before flashing.
            synchronized = false;
            if (device == null)
            {
                device = new LPC2xxx(AVGPort.ConnectionTypes.RS232);
            }
            else
            {
                // Update transport layer type
                device.ConnectionType = AVGPort.ConnectionTypes.RS232;
            }

            // The clock and control lines are set before opening, because SetupHardwareControl is
            // documented to run before the port is opened.
            device.ClockFrequency = ProcessorClock;

            // Setup device control on the unit that is about to be opened
            SetupHardwareControl(device);

            // An already open port is closed first so it reopens at the new baud.
            if (device.IsOpen)
                device.Close();

            return device.Open(port, baud);
        }

        /// <summary>
        /// Open by device identifier
        /// </summary>
        /// <param name="deviceidentifier">Identifier of the device</param>
        /// <returns>True when device is open</returns>
        public virtual bool Open(string deviceidentifier)
        {
            synchronized = false;

            if (device == null)
            {
                device = new LPC2xxx(AVGPort.ConnectionTypes.USB);
            }
            else
            {
                // Update transport layer type
                device.ConnectionType = AVGPort.ConnectionTypes.USB;
            }

            device.ClockFrequency = ProcessorClock;

            // Setup device control on the unit that is about to be opened
            SetupHardwareControl(device);

            // The USB path does not close an open port before Open(deviceidentifier); this differs
            // from the RS232 overload.
            return device.Open(deviceidentifier);
        }

        /// <summary>
        /// Setup the flashing or production parameters before the port is opened!
        /// </summary>
        /// <param name="device">Device to set parameters</param>
        public virtual void SetupHardwareControl(LPC2xxx device)
        {
        }

        /// <summary>
        /// Arbitrary interface to close the unit attached to the PC (only valid if the unit
        /// is attached via the PC
        /// </summary>
        public void Close()
        {
            if (device != null)
                if (device.IsOpen)
                    device.Close();

            synchronized = false;
        }

        /// <summary>
        /// Interface that will perform a software reset after decoding data to flash that
        /// caused the program to automtically run.
        /// </summary>
        /// <returns>true for method works, False otherwise</returns>
        public virtual bool HardwareReset()
        {
            return false;
        }

        /// <summary>
        /// Method will just run the program and return true if progamming was successfull
        /// or false otherwise.
        /// </summary>
        /// <returns>True for success allow no hardware control</returns>
        public bool HardwareRun()
        {
            // Device must be non-null, otherwise this throws; the same holds for EnterBootloader
            // and ExitBootloader.
            return (device.IsOpen) && (device.HardwareRun());
        }

        /// <summary>
        /// The INTERNAL status of the device, not updated by the AVG, as the CALLER may have overridden the state
        /// </summary>
        public bool InBootloader
        {
            get
            {
                return inBootloader;
            }
        }

        /// <summary>
        /// This will force the mcs to the bootloader state.  If this is not valid for the particular MCS then
        /// the MCS will need its own version of EnterBootloader
        /// </summary>
        /// <returns>Did the command work, should NEVER return false</returns>
        public bool EnterBootloader()
        {
            if ((device.IsOpen) && (device.EnterBootloader()))
            {
                inBootloader = true;
                return true;
            }

            inBootloader = false;

            // don't expect to ever reach this point
            return false;
        }

        /// <summary>
        /// If in bootloader this will shift it out of the bootloader.
        /// </summary>
        /// <returns>did the command work</returns>
        public bool ExitBootloader()
        {
            // The flag is cleared before the device call, so it reads false even when leaving the
            // bootloader fails.
            inBootloader = false;
            return (device.IsOpen) && (device.ExitBootloader());
        }

        /// <summary>
        /// This will ask the MCS to synch to the downloaders baud rate, which should currently be the default
        /// baud rate
        /// </summary>
        /// <returns>true if synched, false otherwise</returns>
        public bool ConnectForFlash()
        {
            // Sends "?" and expects "Synchronized" within 1000 ms. With no open device the earlier
            // value is returned, and after Open or Close that value is false.
            if (device != null)
                if (device.IsOpen)
                    synchronized = device.Command("?", "Synchronized", 1000);

            return synchronized;
        }

        #region WRAPPING
        /// <summary>
        /// This will send the commandString and expect the reply from the MCS before
        /// returning.  relies on an IEvent handler to be installed.
        /// </summary>
        /// <param name="commandString">string to send</param>
        /// <param name="expectedResponse"></param>
        /// <returns>did the command work</returns>
        public bool Command(string commandString, string expectedResponse)
        {
            string response;
            return Command(commandString, expectedResponse, 0, out response);
        }

        /// <summary>
        /// This will send the commandString and expect the reply from the MCS before
        /// returning.  relies on an IEvent handler to be installed.
        /// </summary>
        /// <param name="commandString">string to send</param>
        /// <param name="expectedResponse"></param>
        /// <param name="delay">time before data is expected in mS</param>
        /// <returns>did the command work</returns>
        public bool Command(string commandString, string expectedResponse, int delay)
        {
            string response;
            return Command(commandString, expectedResponse, delay, out response);
        }

        /// <summary>
        /// This will send the commandString and expect the reply from the MCS before
        /// returning.  relies on an IEvent handler to be installed.
        /// </summary>
        /// <param name="commandString">string to send</param>
        /// <param name="expectedResponse"></param>
        /// <param name="response"> the string in the /r/n</param>
        /// <returns>did the command work</returns>
        public bool Command(string commandString, string expectedResponse, out string response)
        {
            return Command(commandString, expectedResponse, 0, out response);
        }

        /// <summary>
        /// This will send the commandString and expect the reply from the MCS before
        /// returning.  relies on an IEvent handler to be installed.
        /// </summary>
        /// <param name="commandString">string to send</param>
        /// <param name="expectedResponse"></param>
        /// <param name="delay">time before data is expected in mS</param>
        /// <param name="response"> the string in the /r/n</param>
        /// <returns>did the command work</returns>
        public bool Command(string commandString, string expectedResponse, int delay, out string response)
        {
            // With no open device this returns false and an empty response without sending
            // anything.
            response = "";
            bool rt = false;
            if (device != null)
                if (device.IsOpen)
                    rt = device.Command(commandString, expectedResponse, delay, out response);
            return rt;
        }

        /// <summary>
        /// This will read to the first '\r\n'
        /// </summary>
        /// <returns>the string in the /r/n</returns>
        public string Response()
        {
            string s = "";
            // Exceptions from the device are swallowed; a failed read gives back an empty string,
            // in the same way as "no data".
            try
            {
                if (device != null)
                    if (device.IsOpen)
                        s = device.Response();
            }
            catch { }
            return s;
        }

        /// <summary>
        /// This will read a response from the unit
        /// </summary>
        /// <param name="timeoutMilliseconds">How long to wait for the response to happen</param>
        /// <returns>the string in the /r</returns>
        public string Response(int timeoutMilliseconds)
        {
            string s = "";
            try
            {
                if (device != null)
                    if (device.IsOpen)
                        s = device.Response(timeoutMilliseconds);
            }
            catch { }
            return s;
        }

        /// <summary>
        /// Perform a get result on the device
        /// </summary>
        /// <returns>returns the result</returns>
        public byte GetResult()
        {
            byte b = 0;
            // Any failure gives 0, so a caller cannot tell it apart from a real result of 0.
            try
            {
                if (device != null)
                    if (device.IsOpen)
                        b = device.GetResult();
            }
            catch { }
            return b;
        }

        /// <summary>
        /// This will send a string to the AVG
        /// </summary>
        /// <param name="buffer">byte buffer to write to the com port</param>
        public void Write(byte[] buffer)
        {
            // Write errors are swallowed and a closed or missing device is ignored, so the caller
            // gets no signal that nothing was sent.
            try
            {
                if (device != null)
                    if (device.IsOpen)
                        device.Write(buffer);
            }
            catch { }
        }

        /// <summary>
        /// This will send a string to the AVG
        /// </summary>
        /// <param name="str">string to write to the com port</param>
        public void Write(string str)
        {
            try
            {
                if (device != null)
                    if (device.IsOpen)
                        device.Write(str);
            }
            catch { }
        }

        // Programming
        /// <summary>
        /// Load a *.dat file from a resource without altering the previous state of the system.
        /// </summary>
        /// <param name="datFile">Load the production test file from resources</param>
        public void LoadDatFile(byte[] datFile)
        {
            // The buffer is sized to exactly the raw .dat length. This size stays in effect for
            // later loads unless Flash resets it for a known processor.
            decoder.BufferSize = (uint)datFile.Length;
            decoder.LoadDatFile(datFile);
        }

        /// <summary>
        /// Perform the production test on the device
        /// </summary>
        /// <param name="filename">Filename of the production test object to download</param>
        /// <param name="entrypoint">Entry point of the code being downlaoded</param>
        /// <param name="testResult">Test result read from the board</param>
        /// <returns>(true on success false otherwise)</returns>
        public bool RunProductionTest(string filename, uint entrypoint, ref byte testResult)
        {
            // Read file and apply
            decoder.ReadFile(filename);

            return RunProductionTest(entrypoint, ref testResult);
        }

        /// <summary>
        /// Get Production test result from the unit
        /// </summary>
        /// <param name="rslt">Test result read from the board</param>
        /// <param name="uniqueid">Unique ID read from the board</param>
        /// <returns>(true on success false otherwise)</returns>
        public bool GetProductionTestResult(out byte rslt, out ulong uniqueid)
        {
            rslt = 0;
            uniqueid = 0;

            if (device != null)
                if (device.IsOpen)
                {
                    Byte[] buffer = new byte[10];
                    buffer[0] = 0;

                    int length = 0;
                    try
                    {
                        // Only a timeout on the first byte counts as "no result yet" and gives
                        // false; any other port error is passed on to the caller.
                        length = device.Port.Read(buffer, 0, 1);
                    }
                    catch (TimeoutException)
                    {
                        return false;
                    }
                    catch
                    {
                        throw;
                    }

                    if (length != 1)
                        return false;

                    // After the first byte, the loop keeps reading one byte at a time until all
                    // ten bytes have arrived. A read that returns 0 leaves the counter unchanged,
                    // so the loop keeps waiting without a time limit, and any exception ends it
                    // with false.
                    int counter = 1;
                    while (counter < 10)
                    {
                        // return port exception
                        try
                        {
                            length = device.Port.Read(buffer, counter, 1);
                            counter += length;
                            Thread.Sleep(10);
                        }
                        catch
                        {
                            return false;
                        }
                    }

                    // Byte 0 is the test result code, in the same form that TestResultString
                    // decodes.
                    rslt = buffer[0];
                    for (int counter2 = 1; counter2 < 9; counter2++)
                    {
                        // Bytes 1 to 8 are packed big-endian into the unique ID, so buffer[1] ends
                        // up in the top 8 bits. The tenth byte read (buffer[9]) is not used.
                        uniqueid = (uniqueid << 8) | buffer[counter2];
                    }
                }
                else
                    return false;
            else
                return false;

            return true;
        }

        /// <summary>
        /// Load a *.dat file from a known path without altering the previous state of the system.
        /// </summary>
        /// <param name="filename">Filename to load</param>
        /// <returns>The number of valid blocks that have been loaded, otherwise less than or equal to zero</returns>
        public int LoadFile(string filename)
        {
            decoder.ReadFile(filename);
            // Code protection is written into the decoded image after the file is read, so any
            // value the file holds at that address is replaced.
            if (EnableCodeProtect)
                decoder.SetValue(codeprotectAddress, codeprotectValue);

            // A count of zero or less means the file gave no usable blocks.
            return decoder.GetValidBlockCount();
        }

        /// <summary>
        /// Method to flash, depending upon the embedded resource that is loaded.
        /// </summary>
        /// <remarks>
        /// Deprecated initial implementation
        /// </remarks>
        /// <returns>True on success false otherwise</returns>
        [Obsolete("use Flash(byte[], Quanetia.Hardware.FirmwareLoader.Default)", true)]
        public bool Flash(byte[] datFile)
        {
            throw new Exception("Function now obsolete !!!");
        }

        /// <summary>
        /// Method to flash, depending upon the embedded resource that is loaded.
        /// </summary>
        /// <param name="datFile">Loader file to load to the program</param>
        /// <param name="loader">Firmware type to perform the flash with</param>
        /// <returns>true on success false otherwise</returns>
        public bool Flash(byte[] datFile, FirmwareLoader.Default loader)
        {
            // With a known processor, the decode buffer is sized to its flash (FlashSizeKB × 1024,
            // so 512 KB gives 524288 bytes). Otherwise the previous size is kept, which is 1048576
            // from the constructor or the length of the last .dat file.
            if (processor != LPC2xxx.Devices.Unknown)
                decoder.BufferSize = (uint)(Device.devices[processor].FlashSizeKB * 1024);

            decoder.LoadDatFile(datFile);
            return Flash(loader);
        }

        /// <summary>
        /// Method to flash, depending upon the embedded resource that is loaded.
        /// </summary>
        /// <remarks>
        /// Deprecated initial implementation
        /// </remarks>
        /// <param name="filename">Loader file to load to the program</param>
        /// <returns>True on success false otherwise</returns>
        [Obsolete("use Flash(string, Quanetia.Hardware.FirmwareLoader.Default)", true)]
        public bool Flash(string filename)
        {
            throw new Exception("Function now obsolete !!!");
        }

        /// <summary>
        /// Method to flash, depending upon the embedded resource that is loaded.
        /// </summary>
        /// <param name="filename">Loader file to load to the program</param>
        /// <param name="loader">Firmware type to perform the flash with</param>
        /// <returns>true on success false otherwise</returns>
        public bool Flash(string filename, FirmwareLoader.Default loader)
        {
            if (processor != LPC2xxx.Devices.Unknown)
                decoder.BufferSize = (uint)(Device.devices[processor].FlashSizeKB * 1024);

            decoder.ReadFile(filename);
            return Flash(loader);
        }
        #endregion

        /// <summary>
        /// Created on the first Flash LED request and never disposed here.
        /// </summary>
        internal System.Timers.Timer timerLED = null;
        private readonly object ledLock = new object();
        internal void timerEvent(object source, EventArgs e)
        {
            // The LED is driven by RTS: true shows red and false shows green, so toggling every
            // 600 ms makes it flash. This runs on a timer thread, so it toggles only while the LED
            // is still set to flash, under the lock the fixed colours are set with.
            lock (ledLock)
            {
                if (testerLED == LEDStates.Flash)
                    device.RTS = !device.RTS;
            }
        }

        private LEDStates testerLED = LEDStates.Green;
        public LEDStates TesterLED
        {
            get
            {
                return testerLED;
            }
            set
            {
                testerLED = value;

                // Check to ensure that we are within the correct state
                // to update the LED.
                if (application == ApplicationTypes.ProductionTester)
                {
                    if (Device != null)
                    {
                        if ((Device.BootloaderControl == LPC2xxx.ControlSignals.RTS) ||
                            (Device.ResetControl == LPC2xxx.ControlSignals.RTS))
                        {
                            // Cannot controll the LED as the signal is
                            // being used by the device for boot/reset
                            return;
                        }
                    }

                    switch (testerLED)
                    {
                        case LEDStates.Flash:
                            {
                                // The timer is created once and reused; Stop followed by Start
                                // restarts the 600 ms period for each new Flash request.
                                if (timerLED != null)
                                {
                                    timerLED.Stop();
                                }
                                else
                                {
                                    timerLED = new System.Timers.Timer();
                                    timerLED.Elapsed += new System.Timers.ElapsedEventHandler(timerEvent);
                                    timerLED.Interval = 600;
                                }
                                timerLED.Start();
                            }
                            break;
                        // Stopping the timer before setting RTS keeps a pending toggle from
                        // undoing the fixed colour, and the lock keeps an Elapsed event already
                        // running on the pool from flipping the line after it is set.
                        case LEDStates.Red:
                            {
                                if (timerLED != null)
                                {
                                    timerLED.Stop();
                                }

                                lock (ledLock)
                                {
                                    if (device != null)
                                        device.RTS = true;
                                }
                            }
                            break;
                        case LEDStates.Green:
                            {
                                if (timerLED != null)
                                {
                                    timerLED.Stop();
                                }

                                lock (ledLock)
                                {
                                    if (device != null)
                                        device.RTS = false;
                                }
                            }
                            break;
                    }
                }
                else
                {
                    // Outside production-tester mode any flashing is stopped, but RTS is left in
                    // whatever state it was last in.
                    if (timerLED != null)
                    {
                        timerLED.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Use this event to retrieve information during flash operations.
        /// </summary>
        private InformationEventHandler OnInformationEvent;
        public event InformationEventHandler OnInformation
        {
            add
            {
                OnInformationEvent += value;
            }
            remove
            {
                OnInformationEvent -= value;
            }
        }

        /// <summary>
        /// Report information if there is an event bound
        /// </summary>
        /// <param name="description">information</param>
        protected void ReportInformation(string description)
        {
            // Handlers run on the calling thread, so a Windows Forms subscriber must marshal to
            // the UI thread itself.
            if (OnInformationEvent != null)
                OnInformationEvent(this, new InformationEventArgs(description));
        }

        /// <summary>
        /// Use this event to retrieve progress indications during the flash operation.
        /// </summary>
        private ProgressEventHandler OnProgressEvent = null;
        public event ProgressEventHandler OnProgress
        {
            add
            {
                OnProgressEvent += value;
            }
            remove
            {
                OnProgressEvent -= value;
            }
        }

        /// <summary>
        /// Report progress if there is an event bound
        /// </summary>
        /// <param name="percent">percentage</param>
        /// <param name="description">label</param>
        protected void ReportProgress(int percent, string description)
        {
            if (OnProgressEvent != null)
                OnProgressEvent(this, new ProgressEventArgs(percent, description));
        }

        /// <summary>
        /// Use this event to be notified when the flash process has begun.
        /// </summary>
        private ProgrammingStateEventHandler OnBeginEvent = null;
        public event ProgrammingStateEventHandler OnBegin
        {
            add
            {
                OnBeginEvent += value;
            }
            remove
            {
                OnBeginEvent -= value;
            }
        }

        /// <summary>
        /// Report beginning if there is an event bound
        /// </summary>
        /// <param name="totalblockcount">total number of blocks to delete</param>
        protected void ReportBeginning(int totalblockcount)
        {
            if (OnBeginEvent != null)
                OnBeginEvent(this, new ProgrammingStateEventArgs(ProgrammingStateEventArgs.ProgrammingStates.Begin, totalblockcount));
        }

        /// <summary>
        /// Use this event to be notified when the flash process has completed.
        /// </summary>
        private ProgrammingStateEventHandler OnCompleteEvent = null;
        public event ProgrammingStateEventHandler OnComplete
        {
            add
            {
                OnCompleteEvent += value;
            }
            remove
            {
                OnCompleteEvent -= value;
            }
        }

        /// <summary>
        /// Report completion if there is an event bound
        /// </summary>
        protected void ReportComplete(int totalblockcount)
        {
            if (OnCompleteEvent != null)
                OnCompleteEvent(this, new ProgrammingStateEventArgs(ProgrammingStateEventArgs.ProgrammingStates.Complete, totalblockcount));
        }

        /// <summary>
        /// Use this event when an error has occured
        /// </summary>
        private ErrorEventHandler OnErrorEvent = null;
        public event ErrorEventHandler OnError
        {
            add
            {
                OnErrorEvent += value;
            }
            remove
            {
                OnErrorEvent -= value;
            }
        }

        /// <summary>
        /// Report error if there is an event bound
        /// </summary>
        /// <param name="error"></param>
        protected void ReportError(string error)
        {
            if (OnErrorEvent != null)
                OnErrorEvent(this, new ErrorEventArgs(error));
        }

        public bool Verbose
        {
            set
            {
                verbose = value;
            }
            get
            {
                return verbose;
            }
        }

        private bool verbose = false;
    }
}
