/*
 * A Windows Forms window that runs four jobs over the serial port chosen in PortComboBox. It
 * flashes a .hex application through the hc3 programming object, and it sends a .hc3 display image
 * by XModem after a text menu exchange. It also sends a 16-character license line with packed
 * dates and waits for an HC3AUTH reply, and it sends a report request and then writes an HTML
 * report file under c:\HandyCAN3. Each job disables the buttons and opens the port. The display,
 * log and license jobs share the serial field and the RS232Connected flag, which OpenSerialPort
 * sets and CloseSerialport clears, while the application flash opens and closes the port through
 * hc3 itself. Progress from hc3 and XModem events goes to the status strip and progress bar, and
 * DoEvents calls keep the window painting while a click handler blocks.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;
using Quanetia.Hardware;
using Quanetia.Hardware.Programming;
using Quanetia.Hardware.FirmwareLoader;

namespace HandyCAN3
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// One programming object serves the whole form; its events are subscribed once in
        /// Form1_Load, so every later Open/Flash call reports through the same three handlers.
        /// </summary>
        Quanetia.Hardware.Programming.HandyCAN hc3 = new Quanetia.Hardware.Programming.HandyCAN();

        /// <summary>
        /// Shown in red in the info box on each failed open or bootload, and as the catch-all error
        /// of the display update.
        /// </summary>
        string connErr = "ERROR : Please check connection to the HandyCAN";

        public frmMain()
        {
            // Must run before anything touches a control, because it creates every control the
            // other methods use.
            InitializeComponent();
        }

        /// <summary>
        /// Switches the port choice and all four action buttons together, so that no second job can
        /// be started from the messages that DoEvents pumps while a job is running.
        /// </summary>
        void EnableButtons(bool enable)
        {
            PortComboBox.Enabled = enable;
            FlashARM.Enabled = enable;
            DownloadLogFile.Enabled = enable;
            FlashCANTrak.Enabled = enable;
            ActivateHandyCAN.Enabled = enable;
        }

        /// <summary>
        /// Refresh repaints the form at once, because the caller usually keeps the UI thread busy
        /// and the new text would otherwise not appear until the job ends.
        /// </summary>
        void UpdateStatus(string status)
        {
            txtStatus.Text = status;
            this.Refresh();
        }

        /// <summary>
        /// The value must lie in the 0–100 range set in Form1_Load; ProgressBar.Value throws
        /// ArgumentOutOfRangeException outside Minimum..Maximum.
        /// </summary>
        void UpdateProgress(int percentage)
        {
            progressBar1.Value = percentage;
        }


        /// <summary>
        /// Runs once when the form first loads: it adds the version to the title, hides the log
        /// group, fills the port list, prepares the progress bar and wires the hc3 events.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            this.Text = this.Text + " (" + this.ProductVersion + ")";

            groupBox1.Visible = false;
            // Widens the firmware group to the right edge of the hidden log group: 308 + 122 − 18
            // = 412 with the designer layout.
            groupBox2.Width = groupBox1.Location.X + groupBox1.Width - groupBox2.Location.X;

            // Set before items are added, so ports appear in string order; for example COM10 sorts
            // before COM2.
            PortComboBox.Sorted = true;
            // Display a list of the avaialbe serial ports
            foreach (string str in SerialPort.GetPortNames())
            {
                PortComboBox.Items.Add(str);
            }
            PortComboBox.SelectedText = "COM1";
            // Selects the first port in sorted order, when the machine has one.
            if (PortComboBox.Items.Count > 0)
            {
                PortComboBox.SelectedIndex = 0;
            }

            HideInfoBox();

            // A 0–100 range lets event percentages go straight into Value.
            progressBar1.Step = 1;
            progressBar1.Value = 0;
            progressBar1.Maximum = 100;
            progressBar1.Minimum = 0;
            // Subscribed here rather than per click, so the handlers are attached exactly once for
            // the form's life.
            hc3.OnComplete += new Quanetia.Hardware.Data.ProgrammingStateEventHandler(hc3_OnComplete);
            hc3.OnProgress += new Quanetia.Hardware.Data.ProgressEventHandler(hc3_OnProgress);
            hc3.OnError += new Quanetia.Hardware.Data.ErrorEventHandler(hc3_OnError);
        }

        /// <summary>
        /// Shorthand for a black message in the info box.
        /// </summary>
        private void ShowInfoBox(string txt)
        {
            ShowInfoBox(txt, Color.Black);
        }

        /// <summary>
        /// Makes the red-bordered yellow panel and its label visible, then pumps messages so the
        /// text paints before the caller starts blocking serial work.
        /// </summary>
        private void ShowInfoBox(string txt, Color clr)
        {
            infoOuterPanel.Visible = true;
            infoInnerPanel.Visible = true;
            infoText.Visible = true;
            infoText.ForeColor = clr;
            infoText.Text = txt;
            Application.DoEvents();
        }

        /// <summary>
        /// Resets colour and text as well as hiding the box, so a later ShowInfoBox always starts
        /// from a black, empty label.
        /// </summary>
        private void HideInfoBox()
        {
            infoOuterPanel.Visible = false;
            infoInnerPanel.Visible = false;
            infoText.Visible = false;
            infoText.ForeColor = Color.Black;
            infoText.Text = "";
        }


        /// <summary>
        /// Only the status and the bar change here; the red info box for a failed flash is shown by
        /// FlashARM_Click when Flash returns false.
        /// </summary>
        private void hc3_OnError(object o, Quanetia.Hardware.Data.ErrorEventArgs e)
        {
            UpdateStatus("Error : check HandyCAN is connected and powered on.");
            UpdateProgress(0);
            Application.DoEvents();
        }

        /// <summary>
        /// The percentage goes straight to the bar, so it relies on the 0–100 range set in
        /// Form1_Load.
        /// </summary>
        private void hc3_OnProgress(object o, Quanetia.Hardware.Data.ProgressEventArgs e)
        {
            UpdateStatus("Flashing ... " + e.Percentage + "%");
            UpdateProgress(e.Percentage);
            Application.DoEvents();
        }

        private void hc3_OnComplete(object o, Quanetia.Hardware.Data.ProgrammingStateEventArgs e)
        {
            UpdateStatus("Complete ... OK");
            UpdateProgress(100);
            Application.DoEvents();
        }

        /// <summary>
        /// Order of calls on hc3: Open at ProgrammingBaudRate, EnterBootloader, HardwareReset,
        /// Flash, then ExitBootloader, HardwareReset and Close. Each failure shows connErr and a
        /// specific status; cancelling the dialog only sets the status back to Ready. The buttons
        /// come back on every path after a file is chosen, unless a call throws.
        /// </summary>
        private void FlashARM_Click(object sender, EventArgs e)
        {
            UpdateStatus("Please select firmware file ...");
            UpdateProgress(0);

            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            openFileDialog1.Title = "Browse for HandyCAN3 Application file";
            openFileDialog1.Filter = "HandyCAN3 Application files (*.hex) | *.hex";
            openFileDialog1.FilterIndex = 1;
            openFileDialog1.RestoreDirectory = true;

            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                EnableButtons(false);
                UpdateStatus("Preparing to update ...");
                // The port name is the combo text, which is empty when the machine has no serial
                // ports.
                if (hc3.Open(PortComboBox.Text,hc3.ProgrammingBaudRate))
                {
                    ShowInfoBox("Loading Sytem" + Environment.NewLine +
                                                "Please Wait");
                    Application.DoEvents();
                    if (hc3.EnterBootloader())
                    {
                        hc3.HardwareReset();
                        // A new firmware-loader object for this device is passed to each Flash
                        // call.
                        Quanetia.Hardware.FirmwareLoader.HandyCAN3 fw = new Quanetia.Hardware.FirmwareLoader.HandyCAN3();
                        if (hc3.Flash(openFileDialog1.FileName, fw))
                        {
                            HideInfoBox();
                        }
                        else
                        {
                            ShowInfoBox(connErr, Color.Red);
                            UpdateStatus("Error : Failed to update");
                        }
                        // The bootloader is left and the device reset on both the success and
                        // failure paths, before the port is closed.
                        hc3.ExitBootloader();
                        hc3.HardwareReset();
                        hc3.Close();
                    }
                    else
                    {
                        // The port is closed before the error is shown, because this branch skips
                        // the shared exit steps after the flash.
                        hc3.Close();
                            ShowInfoBox(connErr, Color.Red);
                        UpdateStatus("Error : Failed to bootload");
                    }
                }
                else
                {
                    ShowInfoBox(connErr, Color.Red);
                    UpdateStatus("Error : Failed to open " + PortComboBox.Text);
                }
                EnableButtons(true);
            }
            else
            {
                UpdateStatus("Ready");
            }
        }


        #region CANtrak Update

        /// <summary>
        /// True only after OpenSerialPort has opened the port. The display, log and license
        /// handlers open a port only when it is false, and CloseSerialport clears it at the end of
        /// each of them.
        /// </summary>
        private bool RS232Connected = false;
        /// <summary>
        /// Replaced by each OpenSerialPort call; it remains non-null after a failed open, which
        /// CloseSerialport handles through IsOpen.
        /// </summary>
        private System.IO.Ports.SerialPort serial;

        /// <summary>
        /// Joins lines until a read times out or, when match_string is non-empty, until the text so
        /// far contains it. ReadLine drops the newline, so lines are concatenated without
        /// separators. The timeout applies to each line, so a device that keeps talking can hold
        /// the loop longer than timeout. Exceptions other than TimeoutException propagate. The
        /// changed ReadTimeout stays on the port afterwards.
        /// </summary>
        private string GetResponse(int timeout, string match_string)
        {
            string myString = "";
            serial.ReadTimeout = timeout;
            bool timed_out = false;
            while (!timed_out)
            {
                try
                {
                    myString += serial.ReadLine();
                }
                catch (Exception excp)
                {
                    if (excp is System.TimeoutException)
                    {
                        timed_out = true;
                    }
                    else
                        throw;
                }
                if ((match_string != null) && (match_string.Length > 0))
                {
                    if (myString.Contains(match_string))
                    {
                        timed_out = true;
                    }
                }
            }
            return myString;
        }

        /// <summary>
        /// Written in this order by PrintReport after the HTML header.
        /// </summary>
        private string dateStr = "";
        private string uidStr = "";
        private string typeStr = "";
        private string atestStr = "";
        private string vtestStr = "";
        private string ecode1Str = "";
        private string ecode2Str = "";
        private string reportTitleStr = "";

        /// <summary>
        /// Stream for the chosen display file; the finally block in FlashCANTrak_Click closes it.
        /// </summary>
        private System.IO.Stream cantrakStream;
        private int cantrakStreamLength = 0;

        /// <summary>
        /// Reads the whole .hc3 file, opens the port at 57600 baud, asks the user to put the
        /// display into boot mode, and works through its text menu before sending the buffer by
        /// XModem. The file and the port are released in the finally block whatever happens after
        /// the file is chosen.
        /// </summary>
        private void FlashCANTrak_Click(object sender, EventArgs e)
        {
            UpdateStatus("Please select firmware file ...");
            UpdateProgress(0);

            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            openFileDialog1.Title = "Browse for HandyCAN3 Display file";
            openFileDialog1.Filter = "HandyCAN3 Display files (*.hc3)|*.hc3";
            openFileDialog1.FilterIndex = 1;
            openFileDialog1.RestoreDirectory = true;

            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                EnableButtons(false);
                UpdateStatus("Preparing to update ...");

                // The length is cleared first, so a failed open sends nothing rather than the
                // previous file's length.
                cantrakStreamLength = 0;
                try
                {
                    if ((cantrakStream = openFileDialog1.OpenFile()) != null)
                    {
                        // Convert.ToInt32 throws OverflowException for a file over int.MaxValue
                        // bytes; the catch below then leaves the length at 0, so nothing is sent.
                        cantrakStreamLength = Convert.ToInt32(cantrakStream.Length);
                    }
                }
                catch (Exception ex)
                {
                    UpdateStatus("Error : Could not read file.");
                }

                try
                {
                    // A zero length (empty file, or a failed open or read) skips the whole
                    // transfer, and the finally still runs.
                    if (cantrakStreamLength != 0)
                    {
                        byte[] cantrakBuffer;
                        cantrakBuffer = new byte[cantrakStreamLength];
                        ShowInfoBox("Waiting for CANTrak" + Environment.NewLine +
                                                            "Connection");

                        if (!RS232Connected)
                        {
                            // Turn off constant read
                            OpenSerialPort(PortComboBox.Text, 57600, false, 200, 128);
                            if (RS232Connected)
                            {
                                ShowInfoBox("Loading CANTrak" + Environment.NewLine +
                                                                "Please Wait");
                                // The file is read into the buffer only after the port has opened.
                                cantrakStream.Read(cantrakBuffer, 0, cantrakStreamLength);
                                // Only files longer than 1000 bytes go on to the boot-mode prompt
                                // and the transfer.
                                if (cantrakStreamLength > 1000)
                                {
                                    MessageBox.Show("Press the 2 LEFT buttons on the CANTRAK to enter BOOT MODE then press OK");

                                    System.Threading.Thread.Sleep(10);  // added to give Device time to connect
                                    // A bare newline prompts the display's boot menu; the reply is
                                    // gathered until "EEPROM Utilities" appears or one second
                                    // passes with no line.
                                    serial.Write("\r\n");
                                    string myString = GetResponse(1000, "EEPROM Utilities");
                                    // Three outcomes: a menu offering "2 - Download Application"
                                    // leads to choosing it and waiting for "Send File Now"; a
                                    // "Timed out" reply leads straight to XModem; anything else is
                                    // treated as no connection.
                                    if (myString.Contains("2 - Download Application"))
                                    {
                                        UpdateStatus("Erasing ...");
                                        serial.Write("2");
                                        // A longer five-second wait is allowed while the device
                                        // answers the menu choice.
                                        myString = GetResponse(5000, "Send File Now");
                                        if (myString.Contains("Timed out"))
                                            MessageBox.Show("ERROR");
                                        else if (myString.Contains("Send File Now"))
                                        {
                                            UpdateStatus("Updating ...");
                                            // XModem reads on this port with a 500 ms timeout.
                                            serial.ReadTimeout = 500;
                                            Quanetia.Hardware.Protocols.XModem xm = new Quanetia.Hardware.Protocols.XModem(serial);
                                            xm.OnProgress += new Quanetia.Hardware.Data.ProgressEventHandler(xm_OnProgress);
                                            // Transmit blocks until done, with progress coming
                                            // through xm_OnProgress. The removal with a new
                                            // delegate works because delegates with the same
                                            // target and method compare equal.
                                            xm.Transmit(cantrakBuffer, cantrakStreamLength);
                                            xm.OnProgress -= new Quanetia.Hardware.Data.ProgressEventHandler(xm_OnProgress);

                                            UpdateStatus("Complete ... OK");
                                            HideInfoBox();
                                        }
                                        else
                                        {
                                            ShowInfoBox("LOAD ERROR", Color.Red);
                                        }
                                    }
                                    else if (myString.Contains("Timed out"))
                                    {
                                        UpdateStatus("Updating ...");
                                        serial.ReadTimeout = 500;
                                        Quanetia.Hardware.Protocols.XModem xm = new Quanetia.Hardware.Protocols.XModem(serial);
                                        xm.OnProgress += new Quanetia.Hardware.Data.ProgressEventHandler(xm_OnProgress);
                                        xm.Transmit(cantrakBuffer, cantrakStreamLength);
                                        xm.OnProgress -= new Quanetia.Hardware.Data.ProgressEventHandler(xm_OnProgress);

                                        UpdateStatus("Complete ... OK");
                                        HideInfoBox();
                                    }
                                    else
                                    {
                                        ShowInfoBox(connErr, Color.Red);
                                    }
                                }
                            }
                            else
                            {
                                ShowInfoBox(connErr, Color.Red);
                            }
                        }
                    }
                }
                finally
                {
                    // A failed write or transfer still closes the file and the port and gives the
                    // buttons back.
                    if (cantrakStream != null)
                    {
                        cantrakStream.Close();
                    }
                    // Closes the port opened above; it also ends the call when no port was opened.
                    CloseSerialport();
                    EnableButtons(true);
                }
            }
            else
            {
                UpdateStatus("Ready");
            }

            // A second close for the chosen-file path and the only one after a cancelled dialog;
            // CloseSerialport only closes a port that is open, so repeating it has no effect.
            CloseSerialport();
        }

        /// <summary>
        /// Same reporting as hc3_OnProgress with display-specific text; the percentage again goes
        /// straight to the 0–100 bar.
        /// </summary>
        void xm_OnProgress(object o, Quanetia.Hardware.Data.ProgressEventArgs e)
        {
                UpdateStatus("Updating CANTrak ... " + e.Percentage + "%");
                UpdateProgress(e.Percentage);
                Application.DoEvents();
           }

        #endregion

        #region Logfile

        /// <summary>
        /// Opens the port at 57600 baud, waits a second, sends the report request and then writes
        /// the report file; no reply is read in this method. If a port is already marked connected
        /// it only resets the button text. Its group is hidden in Form1_Load.
        /// </summary>
        private void DownloadLogFile_Click(object sender, EventArgs e)
        {
            if (!RS232Connected)
            {
                // Turn off constant read
                OpenSerialPort(PortComboBox.Text, 57600, false, 200, 128);
                if (RS232Connected)
                {
                    EnableButtons(false);
                    System.Threading.Thread.Sleep(1000);  // added to give Device time to connect
                    UpdateStatus("Requesting Log File ...");
                    // The request ends with a carriage return only.
                    serial.Write("REPORT>\r");

                    UpdateStatus("Printing report ...");
                    PrintReport();

                    UpdateStatus("Complete ... OK");
                    EnableButtons(true);
                }
            }
            else
            {
                DownloadLogFile.Text = "Download";
            }
            CloseSerialport();
        }
        #endregion
        #region HomeDirectoryFunctions

        /// <summary>
        /// The true flag of UTF8Encoding only affects GetPreamble, so GetBytes adds no byte order
        /// mark; the bytes go at the stream's current position.
        /// </summary>
        private static void AddText(System.IO.FileStream fs, string value)
        {
            byte[] info = new UTF8Encoding(true).GetBytes(value);
            fs.Write(info, 0, info.Length);
        }

        /// <summary>
        /// Must be the first write to a new report, since it opens the HTML, HEAD and BODY elements
        /// that PrintReport later closes.
        /// </summary>
        private void AddHeader(System.IO.FileStream fs)
        {
            AddText(fs, "<HTML>\n\r<HEAD><TITLE>\"TEST REPORT\"</TITLE></HEAD>");
            AddText(fs, "<BODY><FONT SIZE=6><ALIGN=CENTER>HONEYWELL GALVILIN<BR>");
            AddText(fs, "REA/SREA TEST REPORT<BR></FONT><FONT SIZE=3>");
        }


        #endregion

        /// <summary>
        /// Builds the file name from the "u" format, yyyy-MM-dd HH:mm:ssZ, turning ':', ' ' and '-'
        /// into '_' and 'Z' into '.', so it reads REPORTyyyy_MM_dd_HH_mm_ss.html. DateTime.Now is
        /// local time, and "u" appends Z without converting it to UTC.
        /// </summary>
        private void PrintReport()
        {
            DateTime now = DateTime.Now;
            reportTitleStr = "REPORT" + now.ToString("u");
            reportTitleStr = reportTitleStr.Replace(':', '_');
            reportTitleStr = reportTitleStr.Replace(' ', '_');
            reportTitleStr = reportTitleStr.Replace('-', '_');
            reportTitleStr = reportTitleStr.Replace('Z', '.');
            reportTitleStr += "html";

            //Open report file, in a report folder made if it is missing
            Directory.CreateDirectory("c:\\HandyCAN3");
            // File.Create replaces any existing file with this name, so two reports made in the
            // same second leave only the second; using closes the file.
            using (FileStream fs = File.Create("c:\\HandyCAN3\\" + reportTitleStr))
            {
                AddHeader(fs);
                AddText(fs, dateStr);
                AddText(fs, uidStr);
                AddText(fs, typeStr);
                AddText(fs, vtestStr);
                AddText(fs, atestStr);
                AddText(fs, ecode1Str);
                AddText(fs, ecode2Str);
                AddText(fs, "=========================");
                AddText(fs, "</FONT></BODY>");
            }
        }

        /// <summary>
        /// Does nothing for an empty port name, leaving RS232Connected as it was. On success it
        /// opens at 8 data bits, no parity, one stop bit and no handshake, then sets the flag. A
        /// failure shows a message box (a special one when the port is in use) and clears the flag.
        /// </summary>
        public void OpenSerialPort(string comm_port, int baudrate, bool runAsync, int readtimeout, int readbuffersize)
        {
            if (comm_port != "")
            {
                try
                {
                    // Create Serial Port with selected settings
                    serial = new SerialPort(comm_port, baudrate);

                    serial.ReadTimeout = readtimeout;
                    serial.Handshake = Handshake.None;
                    serial.Parity = Parity.None;
                    serial.DataBits = 8;
                    serial.StopBits = StopBits.One;

                    serial.ReadBufferSize = readbuffersize;

                    // DTR and RTS are held low.
                    serial.DtrEnable = false;
                    serial.RtsEnable = false;

                    // Open serial port
                    serial.Open();
                    RS232Connected = true;
                }
                catch (Exception excp)
                {
                    if (excp is System.UnauthorizedAccessException)
                    {
                        MessageBox.Show("Check that '" + comm_port + "' is not in use by another application or process.\n\nPlease close the other application and try again.", "Serial Port Error");
                    }
                    else
                    {
                        MessageBox.Show("Error : " + excp.Message);
                    }
                    RS232Connected = false;
                }
            }
        }

        /// <summary>
        /// Clears the flag first and closes only a port that exists and is open, so it can be
        /// called repeatedly or before any port was created.
        /// </summary>
        private void CloseSerialport()
        {
            RS232Connected = false;
            if (serial != null)
            {
                if (serial.IsOpen)
                {
                    serial.Close();
                }
            }
        }

        /// <summary>
        /// Eight digits: the year padded to 4, then month and day padded to 2, so month 3 gives
        /// "03".
        /// </summary>
        private string DatePacked(DateTime dt)
        {
            string s;
            s = dt.Year.ToString("D4");
            s += dt.Month.ToString("D2");
            s += dt.Day.ToString("D2");
            return s;
        }

        /// <summary>
        /// Four digits of 24-hour time: 9:05 gives "0905".
        /// </summary>
        private string TimePacked(DateTime dt)
        {
            string s;

            s = dt.Hour.ToString("D2");
            s += dt.Minute.ToString("D2");
            return s;
        }

        /// <summary>
        /// Sends the first line of a .hcl file, when it is exactly 16 characters, together with the
        /// file's creation date and the PC's current date and time, then reads replies for up to
        /// five seconds. If the device reports that its clock was set, the whole message is sent
        /// again.
        /// </summary>
        private void ActivateHandyCAN_Click(object sender, EventArgs e)
        {
            UpdateStatus("Please select license file ...");
            UpdateProgress(0);

            // Falls back to c:\ when the saved folder no longer exists.
            string dir = Properties.Settings.Default.LastDirectory;
            if (!System.IO.Directory.Exists(dir))
            {
                dir = @"c:\";
            }

            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            openFileDialog1.Title = "Browse for HandyCAN3 license file";
            openFileDialog1.Filter = "HandyCAN3 License files (*.hcl)|*.hcl";
            openFileDialog1.FilterIndex = 1;
            openFileDialog1.RestoreDirectory = true;
            openFileDialog1.InitialDirectory = dir;

            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                EnableButtons(false);
                UpdateStatus("Preparing to activate ...");

                // The folder is saved before the file is read, so it is remembered even for a file
                // that then fails.
                Properties.Settings.Default.LastDirectory = System.IO.Path.GetDirectoryName(openFileDialog1.FileName);
                Properties.Settings.Default.Save();

                string licFile = "";
                try
                {
                    // Only the first line is used; an empty file gives null and a read error
                    // leaves "", and both fail the length check below.
                    System.IO.TextReader tr = new System.IO.StreamReader(openFileDialog1.FileName);
                    licFile = tr.ReadLine();
                    tr.Close();
                }
                catch (Exception ex)
                {
                    UpdateStatus("Error : Could not read license file.");
                }

                // Any line other than exactly 16 characters ends in INVALID KEY without touching
                // the port.
                if (licFile != null && licFile.Length == 16)
                {
                    ShowInfoBox("Waiting for" + Environment.NewLine +
                                "Connection");

                    if (!RS232Connected)
                    {

                        OpenSerialPort(PortComboBox.Text, 57600, false, 200, 128);
                        if (RS232Connected)
                        {
                            ShowInfoBox("Activating ..." + Environment.NewLine +
                                        "Please Wait");

                            // Stale input is dropped, then two seconds pass before the request.
                            serial.DiscardInBuffer();
                            System.Threading.Thread.Sleep(2000);

                            int oldTimeout = serial.ReadTimeout;

                            bool trying = true;
                            while (trying)
                            {
                                // Try once more if the clock needs setting
                                trying = false;

                                // The message is HC3AUTH (7) + key (16) + file date (8) + today
                                // (8) + time (4) + CR = 44 characters.
                                serial.Write("HC3AUTH");
                                serial.Write(licFile);
                                serial.Write(DatePacked(System.IO.File.GetCreationTime(openFileDialog1.FileName)));
                                serial.Write(DatePacked(System.DateTime.Now));
                                serial.Write(TimePacked(System.DateTime.Now));
                                serial.Write("\r");

                                // Each read waits at most 500 ms; timeouts are swallowed by the
                                // catch, so reading repeats until a known reply arrives or five
                                // seconds pass.
                                DateTime start = System.DateTime.Now;
                                DateTime end = start.AddSeconds(5);

                                serial.ReadTimeout = 500;
                                bool done = false;
                                while (DateTime.Now < end && !done)
                                {
                                    try
                                    {
                                        string resp = serial.ReadLine();
                                        resp = resp.Trim();

                                        // Unrecognised lines are ignored and reading continues;
                                        // every reply listed ends the wait, and only DATETIMESETOK
                                        // also sets trying so the outer loop sends the message
                                        // again after a second.
                                        if (resp.Contains("HC3AUTH>OK"))
                                        {
                                            ShowInfoBox("Activated Successfully");
                                            done = true;
                                        }
                                        else if (resp.Contains("HC3AUTH>SETCLOCK"))
                                        {
                                            ShowInfoBox("Please Set PC Clock !!", Color.Red);
                                            done = true;
                                        }
                                        else if (resp.Contains("HC3AUTH>BADTIMESTAMP"))
                                        {
                                            ShowInfoBox("Invalid License Key !!", Color.Red);
                                            done = true;
                                        }
                                        else if (resp.Contains("HC3AUTH>BADPAYLOAD"))
                                        {
                                            ShowInfoBox("Invalid License Key !!", Color.Red);
                                            done = true;
                                        }
                                        else if (resp.Contains("HC3AUTH>BADPREAMBLE"))
                                        {
                                            ShowInfoBox("Invalid License Key !!", Color.Red);
                                            done = true;
                                        }
                                        else if (resp.Contains("HC3AUTH>DATETIMESETOK"))
                                        {
                                            ShowInfoBox("RTC Set OK");
                                            System.Threading.Thread.Sleep(1000);
                                            trying = true;
                                            done = true;
                                        }
                                        else if (resp.Contains("HC3AUTH>DATETIMESETFAILED"))
                                        {
                                            ShowInfoBox("Failed to set RTC !!", Color.Red);
                                            done = true;
                                        }
                                    }
                                    catch
                                    {
                                        // ignore
                                    }
                                }

                                // With no known reply in five seconds, trying stays false, so the
                                // outer loop ends after this message.
                                if (!done)
                                {
                                    ShowInfoBox("HandyCAN failed to respond\n" +
                                                "Please cycle power and try again.", Color.Red);
                                }
                            }

                            // Restore the original read timeout
                            serial.ReadTimeout = oldTimeout;

                            // Reached after the outer loop ends, whatever the reply was.
                            UpdateStatus("Ready");
                        }
                        else
                        {
                            ShowInfoBox(connErr, Color.Red);
                        }
                    }
                    // Buttons are restored here for every valid-key path, whether or not the port
                    // opened.
                    EnableButtons(true);
                }
                else
                {
                    ShowInfoBox("INVALID KEY", Color.Red);
                    EnableButtons(true);
                }
            }
            else
            {
                UpdateStatus("Ready");
            }
            // Runs on every path, including a cancelled dialog, so no port stays open after the
            // click.
            CloseSerialport();
        }
    }
}
