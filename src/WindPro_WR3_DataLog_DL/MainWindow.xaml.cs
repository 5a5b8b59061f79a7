/*
 * Downloads logged sessions of wind speed, direction, temperature and pressure records from a
 * device over a serial port, and writes each session to CSV, TXT, XLSX or XLS files. Button
 * handlers send numbered request frames through WriteDLCmd. OnDataReceived runs on the serial
 * thread, gathers bytes in WindProbuffer until a whole frame is present, and hands it to
 * ProcessData, which answers each reply with the next request. Step 1 reads the session count,
 * step 2 reads one session header per call, step 3 fetches three records per packet, and step 4
 * ends the run. Shared static state (DLI, DLN, PacketCount, mDataSection, the download lists)
 * carries progress from one reply to the next, while timers resend unanswered frames.
 */
using NPOI;
using NPOI.SS.UserModel;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Drawing;
using System.Threading;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Timers;
using System.Media;
using System.Collections;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using Application = System.Windows.Application;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using Image = System.Windows.Controls.Image;
using Keys = System.Windows.Forms.Keys;
using MessageBox = System.Windows.MessageBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using Clipboard = System.Windows.Clipboard;
using TabControl = System.Windows.Controls.TabControl;
using MenuItem = System.Windows.Controls.MenuItem;
using System.Net.NetworkInformation;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using System.Data;
using NPOI.HSSF.Util;
using WindDataLogger;
using System.Threading.Tasks;
using System.Globalization;

namespace WindPro_WR3_DataLog_DL
{
    using WindPro_WR3_DataLog_DL.backup;

    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Example writer that ParameterRun passes its string to; the export paths in this class
        /// build their own NPOI workbooks instead of going through it.
        /// </summary>
        private static example_Excel testExcel = new example_Excel();

        //==========range >= 1.0.7 ==========
        private UC_About_Dialog mUC_About_Dialog = new UC_About_Dialog();
        /// <summary>
        /// Number format used to parse wind-speed strings that ProcessData formatted itself. The
        /// constructor starts from the installed UI culture but copies in the current culture's
        /// decimal separator, which string.Format also uses. A value such as 12.3456, formatted
        /// with a comma separator, therefore parses back with that same comma.
        /// </summary>
        private System.Globalization.NumberFormatInfo cusNumFormatInfo;
        /// <summary>
        /// Window message and wParam codes compared in DeviceChanged. Of these, arrival and
        /// remove-complete do work there; the configuration-changed and user-defined codes fall
        /// through with a break.
        /// </summary>
        public const int WM_DEVICECHANGE = 0x219;           //change this message    
        public const int DBT_DEVICEARRIVAL = 0x8000;        //Device have been insert    
        public const int DBT_CONFIGCHANGECANCELED = 0x0019;
        public const int DBT_CONFIGCHANGED = 0x0018;
        public const int DBT_CUSTOMEVENT = 0x8006;
        public const int DBT_DEVICEQUERYREMOVE = 0x8001;
        public const int DBT_DEVICEQUERYREMOVEFAILED = 0x8002;
        public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        public const int DBT_DEVICEREMOVEPENDING = 0x8003;
        public const int DBT_DEVICETYPESPECIFIC = 0x8005;
        public const int DBT_DEVNODES_CHANGED = 0x0007;
        public const int DBT_QUERYCHANGECONFIG = 0x0017;
        public const int DBT_USERDEFINED = 0xFFFF;
        public const uint GENERIC_READ = 0x80000000;
        public const int GENERIC_WRITE = 0x40000000;
        public const int FILE_SHARE_READ = 0x1;
        public const int FILE_SHARE_WRITE = 0x2;
        public const int IOCTL_STORAGE_EJECT_MEDIA = 0x2D4808;
        private static readonly string Format_Str_yyMMddHHmmss = "yyMMddHHmmss";
        private static int CurrentDataSize = 0;
        /// <summary>
        /// Records per exported file. Menu_Ex_Click sets 500000 for xlsx and 65000 for xls, and
        /// ProcessData writes a part file as soon as the record list reaches this count. Choosing
        /// csv or txt leaves the last workbook limit in place, so text exports split at that same
        /// size.
        /// </summary>
        private static int MaxExcelRowSize = 500000;
        /// <summary>
        /// Workbook shared by the exporters; ExportToExcel builds a new XSSF or HSSF workbook for
        /// each session it writes, so nothing carries over between files.
        /// </summary>
        private static NPOI.SS.UserModel.IWorkbook Excel_Iworkbook;
        private NPOI.SS.UserModel.ISheet InfoSheet;
        private NPOI.SS.UserModel.IRow SheetRow;
        /// <summary>
        /// Header of the session being queried or downloaded. A step-2 reply replaces it, and
        /// Download_BT_Click and NextLogCmd load it from mDataSectionList. Step-3 decoding reads
        /// its units, size, serial numbers and calibration values for every record.
        /// </summary>
        private static DataSection mDataSection = new DataSection();
        /// <summary>
        /// Record under construction; ProcessData allocates a new one for each record, so every
        /// dictionary entry refers to its own object.
        /// </summary>
        private static LogDataPacket mLogDataPacket = new LogDataPacket();
        /// <summary>
        /// Headers found by the last query, keyed by arrival order 0, 1, 2 and so on. The same
        /// number is the checkbox Tag in DataLogFileList and the session number WriteDLCmd sends
        /// for step 3, so key, list position and requested session agree.
        /// </summary>
        private Dictionary<int, DataSection> mDataSectionList = new Dictionary<int, DataSection>();
        /// <summary>
        /// Decoded records of the session in progress, keyed from 0 upward by insertion count. It
        /// is cleared after each successful part write, so a session larger than MaxExcelRowSize is
        /// held one part at a time.
        /// </summary>
        private Dictionary<int, LogDataPacket> mLogDataPacketList = new Dictionary<int, LogDataPacket>();
        /// <summary>
        /// Sessions waiting to be written, each a header with its records, keyed by insertion
        /// order. The text writer reads entry 0, and the workbook writer walks every entry;
        /// ProcessData clears it after a write that returns 0.
        /// </summary>
        private Dictionary<int, DL_List> mDownloadDataList = new Dictionary<int, DL_List>();
        /// <summary>
        /// Session container being filled. ProcessData points its DataList at mLogDataPacketList,
        /// so clearing one clears the other.
        /// </summary>
        private static DL_List mDL_List = new DL_List();
        /// <summary>
        /// Keys are the checked session numbers in ascending order. ProcessCheckBoxEvent renumbers
        /// the values 0 to n-1, so each value is that session's position among the checked ones.
        /// NextLogCmd finds the next session with ElementAt(value + 1): with sessions 0, 3 and 5
        /// checked, the map is {0:0, 3:1, 5:2}, and from session 3 it moves to key 5.
        /// </summary>
        private Dictionary<int, int> mDLI_List = new Dictionary<int, int>();//Download Item List <Item , Sequence>
        /// <summary>
        /// Session count taken from bytes 4 to 7 of the step-1 reply, lowest byte first.
        /// Query_BT_Click needs it above zero, and the header loop stops once QueryDLICnt reaches
        /// it.
        /// </summary>
        private static int DL_LSC = 0; //Data Log Section Count
        /// <summary>
        /// Number of the session being downloaded. It is sent in each step-3 request and used as
        /// the key into mDataSectionList and mDLI_List.
        /// </summary>
        private static int DLI = 0;    //DL Index
        /// <summary>
        /// Headers received in the current query. It is both the next header index to request and
        /// the key under which the next header is stored.
        /// </summary>
        private static int QueryDLICnt = 0;
        /// <summary>
        /// Packet number within the current session. Each step-3 packet carries three records, so
        /// record i of packet DLN is record DLN * 3 + i of the session; for packet 4 that means
        /// records 12, 13 and 14.
        /// </summary>
        private static int DLN = 0;    //DL Now
        /// <summary>
        /// Packets needed for the current session: DataSize / 3, rounded up. A DataSize of 10 gives
        /// 3 with a remainder of 1, so 4 packets, the last of them holding one record.
        /// </summary>
        private static int PacketCount = 0;      //Wait for Receive Count.
        /// <summary>
        /// Byte 10 of the step-1 reply. The exporters add an RSSI column when it is at least 8 for
        /// receivers whose RXSN contains DR or for transmitter type 1, and when it is at least 19
        /// for the rest.
        /// </summary>
        private static int DeviceVersion = 0;
        /// <summary>
        /// Set by Query_BT_Click so that the step-1 reply goes on to request header 0. Detect
        /// leaves it as it is, so a detect reply normally stores only the count and the device
        /// type.
        /// </summary>
        private bool IsQueryFlag = false;        //For Query button use
        /// <summary>
        /// Seconds per logging-interval code. The 38-byte header indexes it with its byte 14; the
        /// 64-byte header always takes element 0, two seconds.
        /// </summary>
        private static int[] Intervals = new int[] { 2, 5, 10, 60, 300, 600, 3600, 0 };
        private static string[] TemperatureUnits = new string[] { "deg C", "deg F" };
        /// <summary>
        /// Unit labels indexed by the code in a header or by a menu item's TabIndex. The WindPro
        /// tables below hold the same labels and are used for the 64-byte header.
        /// </summary>
        private static string[] WindSpeedUnits = new string[] { "m/s", "km/hr", "MPH", "knots", "ft/s", "" };
        private static string[] PressureUnits = new string[] { "hPa", "ATM", "mmHg", "bar", "Pa", "inHg", "" };
        private static string[] WindProWindSpeedUnits = new string[] { "m/s", "km/hr", "MPH", "knots", "ft/s", "" };
        private static string[] WindProPressureUnits = new string[] { "hPa", "ATM", "mmHg", "bar", "Pa", "inHg", "" };
        /// <summary>
        /// Multipliers applied to raw speed values, indexed by the same speed code as the label
        /// tables. Entry 1 equals 1 and so leaves the raw value as it is. There is one entry per
        /// non-empty label.
        /// </summary>
        private static double[] WindSpeedUnitsChange = new double[] { 0.2777779996395111, 1, 0.6213709712028503, 0.5399569869041443, 0.9113439917564392 };
        /// <summary>
        /// Multipliers applied to the raw 12-bit pressure, indexed by the pressure code. Code 0
        /// leaves the raw value unchanged, so a raw 1013 stays 1013.
        /// </summary>
        private static double[] PressureUnitsChange = new double[] { 1, 0.00098692327, 0.75006168, 0.001, 100, 0.029529988 };
        /// <summary>
        /// Device type from byte 9 of the step-1 reply; 0, 1 and 2 choose the name shown and
        /// whether the channel and unit menus are enabled. Type 2 also selects the 64-byte header
        /// length, puts CH_Num into requests, adds the calibration steps during decoding and adds
        /// the channel to file names.
        /// </summary>
        private int isCH1_2 = 0;
        /// <summary>
        /// Channel chosen in the menu, stored as its TabIndex. WriteDLCmd writes it into type-2
        /// requests, and file names carry it as CH_Num + 1, so index 0 becomes _CH1.
        /// </summary>
        private int CH_Num = 0;
        private static int TotalStep = 0;
        private double WindSpeedUnitschange = 0;
        private double PressureUnitschange = 0;
        //Menu Temperature Unit int
        private int MenuTempUnit = 0;
        /// <summary>
        /// Speed and pressure menu choices as TabIndex values. For type 2, Download_BT_Click copies
        /// these and MenuTempUnit into every stored header, replacing the units the device reported
        /// before any record is decoded.
        /// </summary>
        private int MenuWindSpeedUnit = 0;
        private int MenuPressureUnit = 0;
        private String TemperatureUnitschange = "deg C";

        //==========range < 1.0.7 ==========
        private UPD_Stat mUPD_Stat = UPD_Stat.Stop;
        /// <summary>
        /// None makes OnDataReceived discard incoming bytes; DataDL enables framing, reply handling
        /// and resend counting. Both the UI thread and the serial thread write this field.
        /// </summary>
        private UartFunc mUartFunc = UartFunc.None;                                             //Used for switch case.
        /// <summary>
        /// The one open port. A COM menu click disposes the previous instance before creating the
        /// next, and the field is static, so every handler sees the same port.
        /// </summary>
        private static SerialPort _serialPort;
        private byte[] McuBinFile = new byte[0];
        private bool isthislogfail = false;
        private string panfu = "";
        /// <summary>
        /// Chosen output format; it picks the writer in ExportToExcel and becomes the file
        /// extension.
        /// </summary>
        private static string ExportExtension = "xlsx";
        /// <summary>
        /// Port names read at construction. DeviceChanged rereads them on arrival or removal, and
        /// ShowComportMenu replaces them with its upper-cased, de-duplicated list.
        /// </summary>
        public string[] ports = SerialPort.GetPortNames();
        /// <summary>
        /// Repeating 200 ms tick that watches for silence during a download: after 51 ticks without
        /// data, about 10.2 seconds, the last frame is resent.
        /// </summary>
        private System.Timers.Timer mTimer = new System.Timers.Timer(200) { AutoReset = true };
        /// <summary>
        /// One-shot 3 s timer started by Detect and stopped when the step-1 reply arrives; if it
        /// fires first, the detect error is shown.
        /// </summary>
        private System.Timers.Timer mDetectCmdTimer = new System.Timers.Timer(3000) { AutoReset = false };
        /// <summary>
        /// Ticks since the serial port last delivered bytes; OnDataReceived resets it on every
        /// chunk.
        /// </summary>
        private int NoResCnt = 0;
        /// <summary>
        /// Resends of the current frame. ReSendFunc stops after three and shows an error, and a
        /// complete, correctly terminated frame resets the count to 0.
        /// </summary>
        private byte ReCount = 0;
        private int CheckSum = 0;
        /// <summary>
        /// Copy of the last frame sent. ReSendFunc writes it again, and ProcessData compares its
        /// byte 3, the step code, with the reply type, so a reply to a different request triggers a
        /// resend.
        /// </summary>
        private byte[] TmpSendData = new byte[64];
        private byte[] Tempbuffer = new byte[200];
        private int tmpbuff = 0;
        /// <summary>
        /// Bytes of the frame being assembled. Every send clears it first, so a reply is expected
        /// to begin at index 0; bad lengths or terminators also clear it.
        /// </summary>
        private List<byte> WindProbuffer = new List<byte>(128);
        /// <summary>
        /// Destination folder chosen when a download starts; both writers build file paths from its
        /// SelectedPath.
        /// </summary>
        private FolderBrowserDialog mFolderBrowserDialog = new FolderBrowserDialog();

        /// <summary>
        /// Sizes the window to about 70 percent of the work-area height, with width in a 930 to 800
        /// ratio, clamped between the minimum and design sizes from XAML. With a 1000-pixel work
        /// area, the height becomes 700 and the width 930 * 700 / 800 = 813.75 before clamping.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // Lets a maximized window cover the work area plus ten pixels.
            this.MaxHeight = SystemParameters.WorkArea.Height + 10;
            double Heightfactor = System.Windows.SystemParameters.WorkArea.Height * 0.7;
            double Widthfactor = 930 * (Heightfactor / 800);

            if(Heightfactor<this.MinHeight)
            {
                Heightfactor = this.MinHeight;
            }
            
            if (Widthfactor < this.MinWidth)
            {
                Widthfactor = this.MinWidth;
            }

            // The XAML Height and Width act as upper limits. Minimums are applied first, so when
            // the two conflict the design size wins.
            if (Heightfactor > this.Height)
            {
                Heightfactor = this.Height;
            }

            if (Widthfactor > this.Width)
            {
                Widthfactor = this.Width;
            } 

            this.Height = Heightfactor;
            this.Width = Widthfactor;

            // Both the number and currency separators are overwritten, so only the decimal
            // separator comes from the current culture; grouping and other settings stay with the
            // installed UI culture.
            cusNumFormatInfo = System.Globalization.CultureInfo.CreateSpecificCulture(System.Globalization.CultureInfo.InstalledUICulture.Name).NumberFormat;
            string dec = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            cusNumFormatInfo.NumberDecimalSeparator = dec;
            cusNumFormatInfo.CurrencyDecimalSeparator = dec;

            // Timer events run on thread-pool threads; their handlers touch UI elements only
            // through the Dispatcher.Invoke calls inside ShowErrDialog and ReSendFunc.
            mTimer.Elapsed += new ElapsedEventHandler(OnResendTimeEvent);
            mDetectCmdTimer.Elapsed += new ElapsedEventHandler(OnDetectCmdTimeEvent);
        }
        
        /// <summary>
        /// Runs when the 3 s detect timer expires before a step-1 reply has stopped it;
        /// ShowErrDialog marshals the message to the UI thread.
        /// </summary>
        private void OnDetectCmdTimeEvent(object source, System.Timers.ElapsedEventArgs e)
        {
            ShowErrDialog(FindResource("Str_Detect_Err").ToString());
        }

        /// <summary>
        /// Counts 200 ms ticks of silence during a download and resends after 51 of them. Outside a
        /// download, it holds the counter at zero so the next download starts counting from
        /// scratch.
        /// </summary>
        private void OnResendTimeEvent(object source, System.Timers.ElapsedEventArgs e)
        {

            //========== ver >= 1.0.1 ==========
            if (mUartFunc == UartFunc.DataDL)
            {
                // tmpbuff is reset along with the counter, and ReSendFunc itself gives up and
                // reports an error after three resends in a row.
                NoResCnt++;
                if (NoResCnt > 50)
                {
                    NoResCnt = 0;
                    tmpbuff = 0;
                    ReSendFunc();
                    System.Console.WriteLine("WindPro data cmd re send!");
                }
            }
            else
            {
                NoResCnt = 0;
            }
            //========== ver >= 1.0.1 ==========
        }

        /// <summary>
        /// Rebuilds the COM port menu from ports, adding one 205 by 40 item for each name that
        /// begins with COM, each item wired to ComPortMenu_Onclick.
        /// </summary>
        private void ShowComportMenu()
        {
            Menu_ComPort.Items.Clear();
            Menu_ComPort.Header = null;
            List<string> names = new List<string>();
            foreach (string str in ports)
            {
                // Names are upper-cased as they are collected, and ports is then replaced by the
                // result, so later menus list upper-case names.
                if (!names.Contains(str))
                {
                    names.Add(str.ToUpper());
                }
            }
            // A port object that exists but is closed has its menu Tag cleared.
            if (_serialPort != null && !_serialPort.IsOpen)
            {
                Menu_ComPort.Tag = "";
            }
            ports = names.ToArray();
            foreach (string com in ports)
            {
                System.Console.WriteLine(com);
                // A name that does not start with COM is skipped.
                if (!(com.ToUpper().StartsWith("COM")))
                {
                    continue;
                }
                MenuItem mi = new MenuItem { Width = 205 , Height = 40};
                mi.Click += new RoutedEventHandler(ComPortMenu_Onclick);
                mi.Header = com;
                Menu_ComPort.Items.Add(mi);
            }
            // Clearing the count keeps Query_BT_Click from acting until a new detect reports
            // sessions again.
            DL_LSC = 0;
        }

        /// <summary>
        /// Opens the chosen port at 115200 baud, 8 data bits, no parity and one stop bit, disposing
        /// any earlier port first. The data handler is attached to the new instance, so it is
        /// attached once per port object. If opening fails, the port is disposed and the disconnect
        /// message is shown; the menu Tag still takes the port name.
        /// </summary>
        private void ComPortMenu_Onclick(object sender, RoutedEventArgs e)
        {
            MenuItem mItem = (MenuItem)sender;
            ((MenuItem)SerialPortMenu.Items.GetItemAt(0)).Header = mItem.Header;
            if (_serialPort != null)
            {
                _serialPort.Dispose();
            }
            // A new SerialPort per click; the old one was disposed just above.
            _serialPort = new SerialPort(mItem.Header.ToString());
            if (_serialPort.PortName.ToLower().StartsWith("com"))
            {
                _serialPort.BaudRate = 115200;
                _serialPort.Parity = Parity.None;
                _serialPort.DataBits = 8;
                _serialPort.StopBits = StopBits.One;
                _serialPort.DataReceived += new SerialDataReceivedEventHandler(OnDataReceived);

                try
                {
                    _serialPort.Open();
                }
                catch (System.IO.IOException er)
                {
                    System.Console.WriteLine(er.Message);
                    // A port that failed to open is disposed, and the disconnect message is shown.
                    _serialPort.Dispose();
                    ShowErrDialog(FindResource("SerialPortDisconnect").ToString());
                }
                catch (System.UnauthorizedAccessException er)
                {
                    System.Console.WriteLine(er.Message);
                    _serialPort.Dispose();
                    ShowErrDialog(FindResource("SerialPortDisconnect").ToString());
                }
                SerialPortMenu.Tag = _serialPort.PortName.ToUpper();
            }
        }

        /// <summary>
        /// Hooks DeviceChanged into the window's message loop; the HwndSource exists once the
        /// window has a handle, which it has by the Loaded event. The handler then builds the port
        /// menu and wires the About dialog's close callback.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            HwndSource hWndSource = PresentationSource.FromVisual(this) as HwndSource;
            if (hWndSource != null)
            {
                hWndSource.AddHook(new HwndSourceHook(DeviceChanged));
            }
            DL_Progress.Value = 0;
            ShowComportMenu();
            mUC_About_Dialog.mUC_About_Dialog_DialogCloseEvent = ChyUC_About_Dialog_DialogCloseEvent;
        }

        /// <summary>
        /// Closes the About dialog and hides the gray overlay behind it.
        /// </summary>
        private void ChyUC_About_Dialog_DialogCloseEvent(bool IsInterrupt)
        {
            mUC_About_Dialog.Close();
            GrayLayout.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Unloading the window closes it.
        /// </summary>
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Runs on the serial port's thread. Chunks are appended to WindProbuffer until byte 3
        /// names a frame type and the buffer holds exactly that type's length ending in CR LF; only
        /// then does the frame go to ProcessData. A shorter buffer waits for more bytes, and a
        /// longer one is dropped and left to the resend timer.
        /// </summary>
        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort lpSender = sender as SerialPort;
            // Outside a download or update, incoming bytes are thrown away, so stale data cannot
            // start a later frame.
            if (mUartFunc == UartFunc.None)
            {
                lpSender.DiscardInBuffer();
                return;
            }

            // Any data counts as a response, so the silence counter restarts even before the frame
            // is complete.
            NoResCnt = 0;
            //========== ver >= 1.0.1 ==========
            byte[] buffer = new byte[lpSender.BytesToRead];
            lpSender.Read(buffer, 0, buffer.Length);
            WindProbuffer.AddRange(buffer);
            tmpbuff += buffer.Length;
            // Logs the whole accumulated buffer as hex on every event, not just the new chunk.
            string outputstr = "";
            for (int i = 0; i < WindProbuffer.Count; i++)
            {
                outputstr += string.Format("{0:X2}", WindProbuffer[i]) + ",";
            }
            System.Console.WriteLine(outputstr);
            // Byte 3 decides the expected length, so fewer than four bytes cannot be judged yet.
            if (WindProbuffer.Count < 4)
            {
                return;
            }

            // A reply starting with these four bytes is answered by sending the last frame again,
            // within ReSendFunc's limit of three.
            if (WindProbuffer[0] == 0x46 && WindProbuffer[1] == 0x61 && WindProbuffer[2] == 0x69 && WindProbuffer[3] == 0x6c)
            {
                ReSendFunc();
                return;
            }

            //Check 64bytes data cmd
            int ctn = 0;
            if (WindProbuffer[3] == 0x32)
            {
                if (isCH1_2 != 2)
                {
                    ctn = 38;
                }
                else
                {
                    ctn = 64;
                }
            }
            else if (WindProbuffer[3] == 0x33)
            {
                ctn = 63;
            }
            else if (WindProbuffer[3] == 0x31 || WindProbuffer[3] == 0x34 || WindProbuffer[3] == 0x35)
            {
                ctn = 16;
            }

            if (ctn != 0)
            {
                if (WindProbuffer.Count < ctn)
                {
                    return;
                }
                else if (WindProbuffer.Count > ctn)
                {
                    WindProbuffer.Clear();
                    return;
                }
                else if (WindProbuffer.Count == ctn)
                {
                    // The frame is dropped unless its last two bytes are the CR LF terminator.
                    if (WindProbuffer[ctn - 2] != 0x0d || WindProbuffer[ctn - 1] != 0x0a)
                    {
                        WindProbuffer.Clear();
                        return;
                    }
                    // A complete frame ends the resend streak. The buffer itself is cleared by the
                    // WriteDLCmd or ReSendFunc call that ProcessData makes next, and ProcessData
                    // receives a copy of it.
                    ReCount = 0;
                    ProcessData(WindProbuffer.ToArray());
                }
            }
            //========== ver >= 1.0.1 ==========
        }

        /// <summary>
        /// Handles one complete frame, chosen by bytes 0 to 3: step 1 reports count and type, step
        /// 2 a session header, step 3 three records, and step 4 the end. Each reply handled either
        /// sends the next request, writes files or reports an error, so the download advances one
        /// reply at a time on the serial thread. In FWUpd mode, frames are ignored.
        /// </summary>
        private void ProcessData(byte[] buffer)
        {
            switch (mUartFunc)
            {
                case UartFunc.FWUpd:
                    break;
                case UartFunc.DataDL:
                    {
                        if (buffer[0] == 0x3E && buffer[1] == 0x10 && buffer[2] == 0x54 && buffer[3] == 0x31)
                        {
                            // The reply must answer the last request; otherwise the last request
                            // is sent again.
                            if (TmpSendData[3] != 0x31)
                            {
                                ReSendFunc();
                                return;
                            }
                            // The detect timeout is cancelled as soon as any step-1 reply arrives,
                            // whatever its status byte.
                            mDetectCmdTimer.Stop();
                            // Status byte 8 is 0 when the reply carries data and 1 when the device
                            // reports an error. The count is little-endian, so bytes 4 to 7 of 05
                            // 00 00 00 give 5 sessions.
                            if (buffer[8] == 0)
                            {
                                DL_LSC = buffer[7] << 24 | buffer[6] << 16 | buffer[5] << 8 | buffer[4];
                                DeviceVersion = buffer[10];
                                isCH1_2 = buffer[9];
                                // UI elements belong to the UI thread, so the type display is
                                // updated through Dispatcher.Invoke, which completes before the
                                // handler continues.
                                Dispatcher.Invoke(new System.Action(() =>
                                {
                                    DisconnContainer.Visibility = Visibility.Hidden;
                                    ConnConfirmContainer.Visibility = Visibility.Visible;
                                    // Types 0 and 1 disable the channel and unit menus; type 2
                                    // enables them.
                                    switch (isCH1_2)
                                    {
                                        case 0:
                                            TypeName.Text = "        WR-3 Plus";
                                            CH_Menu_Item.IsEnabled = false;
                                            WindSpeed_Menu_Item.IsEnabled = false;
                                            AirPressure_Menu_Item.IsEnabled = false;
                                            AirTemp_Menu_Item.IsEnabled = false;
                                            break;
                                        case 1:
                                            TypeName.Text = "        WL21";
                                            CH_Menu_Item.IsEnabled = false;
                                            WindSpeed_Menu_Item.IsEnabled = false;
                                            AirPressure_Menu_Item.IsEnabled = false;
                                            AirTemp_Menu_Item.IsEnabled = false;
                                            break;
                                        case 2:
                                            TypeName.Text = "        WindPro";
                                            CH_Menu_Item.IsEnabled = true;
                                            WindSpeed_Menu_Item.IsEnabled = true;
                                            AirPressure_Menu_Item.IsEnabled = true;
                                            AirTemp_Menu_Item.IsEnabled = true;
                                            break;
                                    }
                                }));
                                // With no sessions, the handler reports it and stops, so no header
                                // is requested.
                                if (DL_LSC == 0)
                                {
                                    ShowErrDialog(FindResource("Str_NoData").ToString());
                                    return;
                                }
                                // Only a Query asks for headers. The flag is cleared so that a
                                // later detect reply does not start another header loop.
                                if (IsQueryFlag)
                                {
                                    WriteDLCmd(2, 0, 0); //Get Log Start Time.
                                    IsQueryFlag = false;
                                }
                            }
                            else if (buffer[8] == 1)
                            {
                                // An error status ends the mode, so further bytes are discarded,
                                // and resets progress.
                                Dispatcher.Invoke(new System.Action(() =>
                                {
                                    mUartFunc = UartFunc.None;
                                    ShowErrDialog(FindResource("DL_ERR_AN1").ToString());
                                    DL_Progress.Value = 0;
                                }));
                            }
                        }
                        else if (buffer[0] == 0x3E && (buffer[1] == 0x26 || buffer[1] == 0x40) && buffer[2] == 0x54 && buffer[3] == 0x32)
                        {
                            if (TmpSendData[3] != 0x32)
                            {
                                ReSendFunc();
                                return;
                            }
                            // A fresh object per header, since the previous one is already stored
                            // in mDataSectionList.
                            mDataSection = new DataSection();
                            if (buffer[1] == 0x40)
                            {
                                // Addresses are big-endian: each byte becomes two hex digits and
                                // the string is parsed back, so 00 00 01 2C gives 300.
                                mDataSection.StartAddress = Convert.ToInt32(string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", buffer[4], buffer[5], buffer[6], buffer[7]), 16);
                                mDataSection.EndAddress = Convert.ToInt32(string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", buffer[8], buffer[9], buffer[10], buffer[11]), 16);
                                mDataSection.WindPro_Tx_Type = Convert.ToInt32(string.Format("{0:X2}", buffer[12]), 16);
                                // Each time byte is printed as a decimal of at least two digits
                                // after a literal 20, giving a yyyy/MM/dd HH:mm:ss string that the
                                // exporters later parse with DateTime.Parse.
                                mDataSection.StartTime = string.Format("20{0:D2}/{1:D2}/{2:D2} {3:D2}:{4:D2}:{5:D2}", buffer[19], buffer[20], buffer[21], buffer[22], buffer[23], buffer[24]);
                                // This layout carries no interval code, so every 64-byte header is
                                // taken as logged every two seconds.
                                mDataSection.LogInterval = Intervals[0];
                                // When bytes 13 to 17 are all zero, there is no transmitter
                                // serial: TXSN is empty and SensorAddress keeps its default.
                                if (buffer[13] + buffer[14] + buffer[15] + buffer[16] + buffer[17] == 0)
                                {
                                    mDataSection.TXSN = "";
                                }
                                else
                                {
                                    // Serial format: two two-digit numbers, two characters from
                                    // their byte values, then two more two-digit numbers. The
                                    // sensor address here is parsed back to an integer, so bytes 0
                                    // and 7 give "0007" and then "7".
                                    mDataSection.TXSN = string.Format("{0:D2}{1:D2}{2}{3}{4:D2}{5:D2}", buffer[13], buffer[14], Convert.ToChar(buffer[15]), Convert.ToChar(buffer[16]), buffer[17], buffer[18]);
                                    mDataSection.SensorAddress = Convert.ToInt32(string.Format("{0:D2}{1:D2}", buffer[17], buffer[18])) + "";
                                }
                                mDataSection.RXSN = string.Format("{0:D2}{1:D2}{2}{3}{4:D2}{5:D2}", buffer[55], buffer[56], Convert.ToChar(buffer[57]), Convert.ToChar(buffer[58]), buffer[59], buffer[60]);
                                // In this layout the size is the plain address difference, while
                                // the 38-byte layout adds 1; addresses 100 and 400 give 300 here
                                // and 301 there.
                                mDataSection.DataSize = Math.Abs(mDataSection.StartAddress - mDataSection.EndAddress);
                                mDataSection.TemperatureUnit = TemperatureUnits[buffer[25]];
                                mDataSection.SpeedUnit = WindProWindSpeedUnits[buffer[26]];
                                mDataSection.PressureUnit = WindProPressureUnits[buffer[27]];
                                // The unit codes are kept as indexes, so each record can look up
                                // its multipliers in WindSpeedUnitsChange and PressureUnitsChange.
                                mDataSection.WindSpeedChangeVal = buffer[26];
                                mDataSection.WindPressureChangeVal = buffer[27];
                                WindSpeedUnitschange = WindSpeedUnitsChange[buffer[26]];
                                PressureUnitschange = PressureUnitsChange[buffer[27]];
                                // The velocity offset is little-endian, with byte 30 high and byte
                                // 29 low. 0F 00 in bytes 29 and 30 gives 15, which decoding treats
                                // as a zero offset.
                                mDataSection.VelocityOffset = Convert.ToInt32(string.Format("{0:X2}{1:X2}", buffer[30], buffer[29]), 16);
                                // FF FF in the first two bytes of a calibration time marks no
                                // calibration: the time becomes "--", the values keep their
                                // defaults and decoding skips that calibration.
                                if (buffer[31] == 0xff && buffer[32] == 0xff)
                                {
                                    mDataSection.WindDirectionCalTime = "--";
                                }
                                else
                                {
                                    mDataSection.WindDirectionCalTime = string.Format("20{0:D2}/{1:D2}/{2:D2} {3:D2}:{4:D2}:{5:D2}", buffer[31], buffer[32], buffer[33], buffer[34], buffer[35], buffer[36]);
                                    mDataSection.WindDirectionCalVal = Convert.ToInt32(string.Format("{0:X2}{1:X2}", buffer[37], buffer[38]), 16);
                                }
                                if (buffer[39] == 0xff && buffer[40] == 0xff)
                                {
                                    mDataSection.WindSpeedCalTime = "--";
                                }
                                else
                                {
                                    mDataSection.WindSpeedCalTime = string.Format("20{0:D2}/{1:D2}/{2:D2} {3:D2}:{4:D2}:{5:D2}", buffer[39], buffer[40], buffer[41], buffer[42], buffer[43], buffer[44]);
                                    mDataSection.WindSpeedCalVal2 = Convert.ToInt32(string.Format("{0:X2}{1:X2}", buffer[45], buffer[46]), 16);
                                    mDataSection.WindSpeedCalVal5 = Convert.ToInt32(string.Format("{0:X2}{1:X2}", buffer[47], buffer[48]), 16);
                                    mDataSection.WindSpeedCalVal10 = Convert.ToInt32(string.Format("{0:X2}{1:X2}", buffer[49], buffer[50]), 16);
                                    mDataSection.WindSpeedCalVal15 = Convert.ToInt32(string.Format("{0:X2}{1:X2}", buffer[51], buffer[52]), 16);
                                    mDataSection.WindSpeedCalVal20 = Convert.ToInt32(string.Format("{0:X2}{1:X2}", buffer[53], buffer[54]), 16);
                                }
                            }
                            else
                            {
                                // 38-byte layout: start time first, then the big-endian start
                                // address, the interval, speed, temperature and pressure codes,
                                // the end condition, the end address and the two serial numbers.
                                mDataSection.StartTime = string.Format("20{0:D2}/{1:D2}/{2:D2} {3:D2}:{4:D2}:{5:D2}", buffer[4], buffer[5], buffer[6], buffer[7], buffer[8], buffer[9]);
                                mDataSection.StartAddress = Convert.ToInt32(string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", buffer[10], buffer[11], buffer[12], buffer[13]), 16);
                                mDataSection.LogInterval = Intervals[buffer[14]];
                                mDataSection.SpeedUnit = WindSpeedUnits[buffer[15]];
                                mDataSection.TemperatureUnit = TemperatureUnits[buffer[16]];
                                mDataSection.PressureUnit = PressureUnits[buffer[17]];
                                mDataSection.WindSpeedChangeVal = buffer[15];
                                mDataSection.WindPressureChangeVal = buffer[17];
                                mDataSection.EndCondition = string.Format("{0:D2}", buffer[18]);
                                mDataSection.EndAddress = Convert.ToInt32(string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", buffer[19], buffer[20], buffer[21], buffer[22]), 16);
                                mDataSection.TXSN = string.Format("{0:D2}{1:D2}{2}{3}{4:D2}{5:D2}", buffer[23], buffer[24], Convert.ToChar(buffer[25]), Convert.ToChar(buffer[26]), buffer[27], buffer[28]);
                                mDataSection.RXSN = string.Format("{0:D2}{1:D2}{2}{3}{4:D2}{5:D2}", buffer[29], buffer[30], Convert.ToChar(buffer[31]), Convert.ToChar(buffer[32]), buffer[33], buffer[34]);
                                // The address keeps its leading zeros here, so bytes 0 and 7 give
                                // "0007".
                                mDataSection.SensorAddress = string.Format("{0:D2}{1:D2}", buffer[27], buffer[28]);
                                mDataSection.DataSize = Math.Abs(mDataSection.StartAddress - mDataSection.EndAddress) + 1;
                            }
                            // Each header resets the session container and the record dictionary;
                            // during a query, nothing is downloaded yet.
                            mDL_List = new DL_List();
                            mLogDataPacketList = new Dictionary<int, LogDataPacket>();
                            mDL_List.DL_DataSection = mDataSection;

                            // A header whose time bytes are all 255 formats to this exact text. It
                            // is treated as an empty slot: it gets no list entry, does not advance
                            // QueryDLICnt and ends the query.
                            if (mDataSection.StartTime != ("20255/255/255 255:255:255"))
                            {
                                Dispatcher.Invoke(new System.Action(() =>
                                {
                                    System.Windows.Controls.CheckBox mcb = new System.Windows.Controls.CheckBox();
                                    // The list was cleared before the query and grows in step with
                                    // QueryDLICnt, so this Tag equals the key the header is stored
                                    // under.
                                    mcb.Tag = DataLogFileList.Items.Count;
                                    mcb.Checked += new RoutedEventHandler(MListBoxItem_Checked);
                                    mcb.Unchecked += new RoutedEventHandler(MListBoxItem_Checked);
                                    mcb.Content = mDataSection.StartTime;
                                    mcb.FontSize = 16;
                                    mcb.Height = 24;
                                    mcb.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
                                    DataLogFileList.Items.Add(mcb);
                                }));
                                mDataSectionList.Add(QueryDLICnt, mDataSection);
                                QueryDLICnt++;
                            }
                            // Headers are requested one at a time, each after the previous reply,
                            // until QueryDLICnt reaches the device's section count or a slot is
                            // empty, since asking for the same slot again would never end.
                            if (DL_LSC - QueryDLICnt > 0 && mDataSection.StartTime != ("20255/255/255 255:255:255"))
                            {
                                WriteDLCmd(2, QueryDLICnt, 0);
                            }
                        }
                        else if (buffer[0] == 0x3E && buffer[1] == 0x3F && buffer[3] == 0x33)
                        {
                            Array.Reverse(buffer, 4, 4);
                            Array.Reverse(buffer, 8, 4);
                            int DLN_tmp = BitConverter.ToInt32(buffer, 8);
                            // A packet other than the one expected is requested again, except at
                            // DLN 0, where the first packet of a session is accepted whatever its
                            // number.
                            if (DLN_tmp != DLN)
                            {
                                if (DLN > 0)
                                {
                                    ReSendFunc();
                                    return;
                                }
                            }
                            DLN = DLN_tmp;
                            int m = 0;
                            int LogDataPacketListIndex = 0;
                            // Up to three 16-byte records start at byte 12, and the loop stops
                            // once the record index reaches DataSize. With a DataSize of 10,
                            // packet 3 yields record 9 and then stops, because 10 - 10 is below 1.
                            for (int i = 0; i < 3; i++)
                            {
                                if ((mDataSection.DataSize - (DLN * 3 + i)) < 1)
                                {
                                    break;
                                }
                                m = i * 16;
                                mLogDataPacket = new LogDataPacket();
                                int mInt = 0;
                                // A record whose first 12 bytes are all zero is a missed reading.
                                // Its values become TimeOut and its RSSI -1, which the exporters
                                // write as TimeOut.
                                for (int j = 0; j < 12; j++)
                                {
                                    if (buffer[12 + m + j] == 0)
                                    {
                                        mInt++;
                                    }

                                }
                                if (mInt == 12)
                                {
                                    mLogDataPacket.Temperature = "TimeOut";
                                    mLogDataPacket.Pressure = "TimeOut";
                                    mLogDataPacket.WindSpeed = "TimeOut";
                                    mLogDataPacket.Weathercock = "TimeOut";
                                    mLogDataPacket.RSSI = "-1";
                                    if (mDataSection.RXSN.Contains("DR"))
                                    {
                                        // Both DR branches read the top 28 bits of bytes 24 to 27:
                                        // here by shifting right 4 and dropping the first four
                                        // characters, below by taking the first 28 characters. The
                                        // fields are a 7-bit year offset from 2000, then 4 bits of
                                        // month, 5 of day, 6 of hour and 6 of minute. All 28 bits
                                        // set, 268435455, means no correction date.
                                        string tmpBinary = Convert.ToString(((buffer[24 + m] << 24 | buffer[25 + m] << 16 | buffer[26 + m] << 8 | buffer[27 + m]) >> 4), 2).PadLeft(32, '0').Substring(4);
                                        if (BinaryToInt64(tmpBinary) == 268435455)
                                        {
                                            mLogDataPacket.CorrectionDate = "N/A";
                                        }
                                        else
                                        {
                                            mLogDataPacket.CorrectionDate = string.Format("{0:D2}/{1:D2}/{2:D2} {3:D2}:{4:D2}",
                                                                                    2000 + Convert.ToInt32(tmpBinary.Substring(0, 7), 2),
                                                                                    Convert.ToInt32(tmpBinary.Substring(7, 4), 2),
                                                                                    Convert.ToInt32(tmpBinary.Substring(11, 5), 2),
                                                                                    Convert.ToInt32(tmpBinary.Substring(16, 6), 2),
                                                                                    Convert.ToInt32(tmpBinary.Substring(22, 6), 2));
                                        }
                                    }

                                }
                                else
                                {
                                    // First four bytes: a 7-bit year offset from 2000, a 4-bit
                                    // month, two 5-bit letters shifted by 64 so that 1 becomes A,
                                    // and two fields of 4 and 7 bits whose product is SN_Channel.
                                    // Letter values 1 and 2 give "AB".
                                    string tmpBinary = Convert.ToString(buffer[12 + m] << 24 | buffer[13 + m] << 16 | buffer[14 + m] << 8 | buffer[15 + m], 2).PadLeft(32, '0');
                                    mLogDataPacket.Year = (2000 + Convert.ToInt32(tmpBinary.Substring(0, 7), 2)).ToString();
                                    mLogDataPacket.Month = Convert.ToInt32(tmpBinary.Substring(7, 4), 2).ToString();
                                    mLogDataPacket.MeterName = Convert.ToChar(Convert.ToInt32(tmpBinary.Substring(11, 5), 2) + 64).ToString() + Convert.ToChar(Convert.ToInt32(tmpBinary.Substring(16, 5), 2) + 64).ToString();
                                    mLogDataPacket.SN_Channel = (Convert.ToInt32(tmpBinary.Substring(21, 4), 2) * Convert.ToInt32(tmpBinary.Substring(25, 7), 2)).ToString();

                                    // Bytes 16 to 18 hold two 12-bit values. The high one is
                                    // pressure times the unit multiplier, rounded to three
                                    // decimals through a formatted string. The low one is maximum
                                    // speed in tenths, times the speed multiplier, for DR
                                    // receivers and transmitter type 1, and humidity otherwise.
                                    tmpBinary = Convert.ToString(buffer[16 + m] << 16 | buffer[17 + m] << 8 | buffer[18 + m], 2).PadLeft(24, '0');
                                    mLogDataPacket.Pressure = (Convert.ToDouble(string.Format("{0:#0.000}", Convert.ToDouble(Convert.ToInt32(tmpBinary.Substring(0, 12), 2) * PressureUnitsChange[mDataSection.WindPressureChangeVal])))).ToString();
                                    if (mDataSection.RXSN.Contains("DR") || mDataSection.WindPro_Tx_Type == 1)
                                    {
                                        mLogDataPacket.MaxWindSpeed = string.Format("{0:F1}", (Convert.ToDouble(Convert.ToInt32(tmpBinary.Substring(12, 12), 2) * WindSpeedUnitsChange[mDataSection.WindSpeedChangeVal]) / 10));
                                    }
                                    else
                                    {
                                        mLogDataPacket.Humidity = (Convert.ToDouble(Convert.ToInt32(tmpBinary.Substring(12, 12), 2)).ToString());
                                    }

                                    // Bytes 19 to 21 hold temperature in the high 12 bits and
                                    // speed in the low 12. For deg F, 300 is subtracted from the
                                    // raw value and the result divided by 10; otherwise 620 is
                                    // subtracted and the result divided by 1.8 and by 10. A raw
                                    // 1340 gives 104.0 in deg F and 40.0 in deg C.
                                    tmpBinary = Convert.ToString(buffer[19 + m] << 16 | buffer[20 + m] << 8 | buffer[21 + m], 2).PadLeft(24, '0');
                                    if (mDataSection.TemperatureUnit == "deg F")
                                    {
                                        mLogDataPacket.Temperature = String.Format("{0:0.0}", ((Convert.ToDouble(Convert.ToInt32(tmpBinary.Substring(0, 12), 2) - 300)) / 10));
                                    }
                                    else
                                    {
                                        mLogDataPacket.Temperature = String.Format("{0:0.0}", ((Convert.ToDouble((Convert.ToInt32(tmpBinary.Substring(0, 12), 2) - 620) / 1.8)) / 10));
                                    }
                                    // Speed is kept to four decimals here so the calibration below
                                    // works on an unrounded value; it is rounded to one decimal
                                    // afterwards.
                                    double tmpWindSpeed = (Convert.ToDouble(Convert.ToInt32(tmpBinary.Substring(12, 12), 2)) * WindSpeedUnitsChange[mDataSection.WindSpeedChangeVal]) / 10;
                                    mLogDataPacket.WindSpeed = string.Format("{0:F4}", tmpWindSpeed);

                                    // Bytes 22 and 23 hold a battery value in the high 7 bits and
                                    // the direction in degrees in the low 9. Nine bits reach 511,
                                    // so anything from 360 up is shown as "--" and skips direction
                                    // calibration.
                                    tmpBinary = Convert.ToString(buffer[22 + m] << 8 | buffer[23 + m], 2).PadLeft(16, '0');
                                    mLogDataPacket.LowBatt = (Convert.ToInt32(tmpBinary.Substring(0, 7), 2)).ToString();
                                    mLogDataPacket.Weathercock = (Convert.ToDouble(Convert.ToInt32(tmpBinary.Substring(7, 9), 2)).ToString());
                                    if (Convert.ToInt32(mLogDataPacket.Weathercock) >= 360)
                                    {
                                        mLogDataPacket.Weathercock = "--";
                                    }
                                    // RSSI is the low nibble of byte 24 for these receivers. DR
                                    // receivers and transmitter type 1 get 0 here and then take
                                    // the low nibble of byte 27 below.
                                    if (mDataSection.RXSN.Contains("DR") || mDataSection.WindPro_Tx_Type == 1)
                                    {
                                        mLogDataPacket.RSSI = "0";
                                    }
                                    else
                                    {
                                        string tmpRSSI;
                                        tmpRSSI = Convert.ToString(buffer[24 + m], 2).PadLeft(8, '0');
                                        mLogDataPacket.RSSI = string.Format("{0:D2}", (Convert.ToInt32(tmpRSSI.Substring(4, 4), 2)));
                                    }

                                    mLogDataPacket.SerialNumber = mLogDataPacket.Year + mLogDataPacket.Month + mLogDataPacket.MeterName + mLogDataPacket.SN_Channel;

                                    if (mDataSection.RXSN.Contains("DR"))
                                    {
                                        string tmpBinary2 = Convert.ToString(buffer[24 + m] << 24 | buffer[25 + m] << 16 | buffer[26 + m] << 8 | buffer[27 + m], 2).PadLeft(32, '0').Substring(0, 28);
                                        if (BinaryToInt64(tmpBinary2) == 268435455)
                                        {
                                            mLogDataPacket.CorrectionDate = "N/A";
                                        }
                                        else
                                        {
                                            mLogDataPacket.CorrectionDate = string.Format("{0:D2}/{1:D2}/{2:D2} {3:D2}:{4:D2}",
                                                                                    2000 + Convert.ToInt32(tmpBinary2.Substring(0, 7), 2),
                                                                                    Convert.ToInt32(tmpBinary2.Substring(7, 4), 2),
                                                                                    Convert.ToInt32(tmpBinary2.Substring(11, 5), 2),
                                                                                    Convert.ToInt32(tmpBinary2.Substring(16, 6), 2),
                                                                                    Convert.ToInt32(tmpBinary2.Substring(22, 6), 2));
                                        }
                                    }

                                    if (mDataSection.RXSN.Contains("DR") || mDataSection.WindPro_Tx_Type == 1)
                                    {
                                        string tmpRSSI;
                                        tmpRSSI = Convert.ToString(buffer[27 + m], 2).PadLeft(8, '0');
                                        mLogDataPacket.RSSI = string.Format("{0:D2}", (Convert.ToInt32(tmpRSSI.Substring(4, 4), 2)));
                                    }

                                    // Type-2 calibration, applied only when the header has a speed
                                    // calibration time. The factor is chosen by the converted
                                    // speed: below 20 uses the 2 value, below 50 the 5 value,
                                    // below 100 the 10 value, below 150 the 15 value and below 200
                                    // the 20 value, while 200 or more stays as it is. The factors
                                    // are whole numbers read from the header.
                                    if (isCH1_2 == 2)
                                    {
                                        float tmpwindspeed = float.Parse(mLogDataPacket.WindSpeed, cusNumFormatInfo);
                                        if (mDataSection.WindSpeedCalTime != "--")
                                        {
                                            if (tmpwindspeed < 20)
                                            {
                                                tmpwindspeed = tmpwindspeed * mDataSection.WindSpeedCalVal2;
                                            }
                                            else if (tmpwindspeed < 50)
                                            {
                                                tmpwindspeed = tmpwindspeed * mDataSection.WindSpeedCalVal5;
                                            }
                                            else if (tmpwindspeed < 100)
                                            {
                                                tmpwindspeed = tmpwindspeed * mDataSection.WindSpeedCalVal10;
                                            }
                                            else if (tmpwindspeed < 150)
                                            {
                                                tmpwindspeed = tmpwindspeed * mDataSection.WindSpeedCalVal15;
                                            }
                                            else if (tmpwindspeed < 200)
                                            {
                                                tmpwindspeed = tmpwindspeed * mDataSection.WindSpeedCalVal20;
                                            }
                                        }


                                        // A VelocityOffset of 15 means no change, and each step
                                        // away from it is one percent. An offset of 20 turns 10.0
                                        // into 10.5, an offset of 5 turns 10.0 into 9.0, and a
                                        // reduction never pushes the speed below zero.
                                        if (mDataSection.VelocityOffset != 15)
                                        {
                                            float Percentage = mDataSection.VelocityOffset - 15;
                                            Percentage = Percentage / 100;
                                            if (Percentage >= 0)
                                            {
                                                float tmpCal = tmpwindspeed * Percentage;
                                                tmpwindspeed = tmpwindspeed + tmpCal;
                                            }
                                            else
                                            {
                                                Percentage *= -1;
                                                float tmpCal = tmpwindspeed * Percentage;
                                                if (tmpwindspeed >= tmpCal)
                                                {
                                                    tmpwindspeed = tmpwindspeed - tmpCal;
                                                }
                                                else
                                                {
                                                    tmpwindspeed = 0;
                                                }
                                            }
                                        }

                                        mLogDataPacket.WindSpeed = string.Format("{0:F1}", tmpwindspeed);
                                        // The calibration angle is subtracted with wraparound: 10
                                        // degrees with a calibration of 30 gives (10 - 30 + 360) %
                                        // 360 = 340.
                                        if (mDataSection.WindDirectionCalTime != "--" && mLogDataPacket.Weathercock != "--")
                                        {
                                            int tmpIcal = Convert.ToInt32(mLogDataPacket.Weathercock);
                                            tmpIcal = tmpIcal - mDataSection.WindDirectionCalVal + 360;
                                            tmpIcal %= 360;
                                            mLogDataPacket.Weathercock = Convert.ToString(tmpIcal);
                                        }
                                    }
                                    else
                                    {
                                        // Other types skip calibration and only round the
                                        // four-decimal speed to one decimal.
                                        mLogDataPacket.WindSpeed = string.Format("{0:F1}", Convert.ToDouble(mLogDataPacket.WindSpeed, cusNumFormatInfo));
                                    }
                                }
                                // Record index within the whole session; it drives the part number
                                // and the progress bar.
                                LogDataPacketListIndex = DLN * 3 + i;
                                // Keyed by the current count, so keys run from 0 upward again
                                // after a part has been written and the dictionary cleared.
                                mLogDataPacketList.Add(mLogDataPacketList.Count(), mLogDataPacket); //change how index for linQ_index
                                // A full part is written at once. Its number is the record count
                                // divided by MaxExcelRowSize, rounded up: with a limit of 65000,
                                // record index 64999 gives 65000 / 65000 = 1 remainder 0, so part
                                // 1, which the writer names with the suffix -1 because the session
                                // spans more than one part. The lists are cleared only when the
                                // write returns 0.
                                if (mLogDataPacketList.Count >= MaxExcelRowSize)
                                {
                                    mDL_List.DataList = mLogDataPacketList;
                                    mDL_List.DL_DataSection = mDataSection;
                                    mDownloadDataList.Add(mDownloadDataList.Count, mDL_List);
                                    if (ExportToExcel(((LogDataPacketListIndex) + 1) / MaxExcelRowSize + (((LogDataPacketListIndex) +1) % MaxExcelRowSize > 0 ? 1 : 0)) == 0)
                                    {
                                        mDL_List.DataList.Clear();
                                        mLogDataPacketList.Clear();
                                        mDownloadDataList.Clear();
                                    }
                                }
                                // Progress is records done over DataSize; the file counter shows
                                // the session's position among the checked ones, plus one, over
                                // their count.
                                Dispatcher.Invoke(new System.Action(() =>
                                {
                                    DL_Progress.Value = (((float)(DLN * 3 + i) / (float)mDataSection.DataSize) * 100);
                                    DL_Percentage_TB.Text = Convert.ToInt16(DL_Progress.Value) + " %";
                                    DL_NowFile_TB.Text = (mDLI_List[DLI] + 1) + "/" + mDLI_List.Count;
                                }));
                            }
                            
                            // More packets remain while PacketCount - DLN exceeds 1. With 4
                            // packets, the replies to packets 0 to 2 request the next packet, and
                            // the reply to packet 3 ends the session.
                            if (PacketCount - DLN > 1)
                            {
                                DLN++;
                                WriteDLCmd(3, DLI, DLN);
                            }
                            else
                            {
                                // Session finished. If more checked sessions follow, it is written
                                // now and NextLogCmd starts the next one; for the last session,
                                // step 4 is sent and the write happens when its reply arrives.
                                mDL_List.DataList = mLogDataPacketList;
                                mDL_List.DL_DataSection = mDataSection;
                                mDownloadDataList.Add(mDownloadDataList.Count, mDL_List);
                                if (mDLI_List.Count - mDLI_List[DLI] > 1)
                                {
                                    Dispatcher.Invoke(new System.Action(() =>
                                    {
                                        DL_Progress.Value = 100;
                                        DL_Percentage_TB.Text = Convert.ToInt16(DL_Progress.Value) + " %";
                                    }));
                                    // The silence timer is stopped while the file is written;
                                    // NextLogCmd starts it again.
                                    mTimer.Stop();
                                    if (ExportToExcel((LogDataPacketListIndex + 1) / MaxExcelRowSize + ((LogDataPacketListIndex + 1) % MaxExcelRowSize > 0 ? 1 : 0)) == 0)
                                    {
                                        mDL_List.DataList.Clear();
                                        mLogDataPacketList.Clear();
                                        mDownloadDataList.Clear();
                                        NextLogCmd();
                                    }
                                    else
                                    {
                                        // On a failed write the loop pauses; the OK button in
                                        // DLLayout_BT_Click resumes it with NextLogCmd.
                                        isthislogfail = true;
                                    }

                                }
                                else
                                {
                                    WriteDLCmd(4, 0, 0);
                                }
                            }
                        }
                        else if (buffer[0] == 0x3E && buffer[1] == 0x10 && buffer[2] == 0x54 && buffer[3] == 0x34)
                        {
                            mUartFunc = UartFunc.None;
                            mTimer.Stop();
                            if (mDownloadDataList.Count > 0)
                            {
                                Dispatcher.Invoke(new System.Action(() =>
                                {
                                    DL_Progress.Value = 100;
                                    DL_Percentage_TB.Text = Convert.ToInt16(DL_Progress.Value) + " %";
                                    SelectAllCHBox.IsChecked = false;
                                }));
                                // The part number comes from the first pending session's DataSize,
                                // rounded up to whole parts: 150000 records with a 65000 limit
                                // give 2 remainder 20000, so part 3. The completion message is
                                // shown only when the write returns 0.
                                if (ExportToExcel(mDownloadDataList[0].DL_DataSection.DataSize / MaxExcelRowSize + (mDownloadDataList[0].DL_DataSection.DataSize % MaxExcelRowSize > 0 ? 1 : 0)) == 0)
                                {
                                    Dispatcher.Invoke(new System.Action(() =>
                                    {
                                        DL_Progress.Visibility = Visibility.Hidden;
                                        DL_OK_BT.Visibility = Visibility.Visible;
                                        DL_DownMsg_TB.Text = "Download is completed.";
                                        DL_DownMsg_TB.Visibility = Visibility.Visible;
                                        DL_Percentage_TB.Visibility = Visibility.Hidden;
                                        DL_NowFile_TB.Visibility = Visibility.Hidden;
                                        DL_Cancel_BT.Visibility = Visibility.Hidden;
                                        DL_Title_TB.Visibility = Visibility.Hidden;
                                    }));
                                }
                            }
                            else
                            {
                                Dispatcher.Invoke(new System.Action(() =>
                                {
                                    DL_Progress.Visibility = Visibility.Hidden;
                                    DL_OK_BT.Visibility = Visibility.Visible;
                                    DL_DownMsg_TB.Text = "Download is completed.";
                                    DL_DownMsg_TB.Visibility = Visibility.Visible;
                                    DL_Percentage_TB.Visibility = Visibility.Hidden;
                                    DL_NowFile_TB.Visibility = Visibility.Hidden;
                                    DL_Cancel_BT.Visibility = Visibility.Hidden;
                                    DL_Title_TB.Visibility = Visibility.Hidden;
                                }));
                            }
                        }
                    }
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Moves to the next checked session: the current session's position plus one is looked up
        /// with ElementAt, its header is loaded, PacketCount is recomputed and packet 0 is
        /// requested. The timer is restarted first, because both callers reach this point with it
        /// stopped.
        /// </summary>
        private void NextLogCmd()
        {
            mTimer.Start();
            DLI = mDLI_List.ElementAt(mDLI_List[DLI] + 1).Key;
            mDataSection = mDataSectionList[DLI];
            PacketCount = (mDataSection.DataSize / 3);
            if (mDataSection.DataSize % 3 > 0)
            {
                PacketCount++;
            }
            DLN = 0;
            WriteDLCmd(3, DLI, 0);
        }
        /// <summary>
        /// Reads the string with index 0 as the lowest bit, the reverse of the order
        /// Convert.ToString produces: "110" gives 3, not 6. For the all-ones test in ProcessData
        /// the order makes no difference.
        /// </summary>
        private long BinaryToInt64(string bstr)
        {
            long Converted_Int64 = 0;
            for (int i = bstr.Length - 1; i >= 0; i--)
            {
                Converted_Int64 = (Converted_Int64 << 1) + (bstr[i] - '0');
            }
            return Converted_Int64;
        }

        /// <summary>
        /// Builds 64 bits in the same reversed order and reinterprets them as an IEEE double rather
        /// than converting the number.
        /// </summary>
        private double BinaryToDouble(string bstr)
        {
            long Converted_Double = 0;
            for (int i = bstr.Length - 1; i >= 0; i--)
            {
                Converted_Double = (Converted_Double << 1) + (bstr[i] - '0');
            }
            return BitConverter.ToDouble(BitConverter.GetBytes(Converted_Double), 0);
        }

        /// <summary>
        /// Builds and sends a 16-byte request: three fixed bytes; the step code 48 + Step, so step
        /// 1 is the 0x31 that ProcessData expects back in byte 3; the session number big-endian in
        /// bytes 4 to 7; the packet number big-endian in bytes 8 to 11; byte 12; a checksum in byte
        /// 13; then CR LF. For type 2, the channel goes in byte 4 for step 1, byte 8 for step 2 and
        /// byte 12 for step 3.
        /// </summary>
        private void WriteDLCmd(int Step, int DLI, int DLN)
        {
            WindProbuffer.Clear();
            byte[] LogNumber = BitConverter.GetBytes(DLI);
            // BitConverter yields machine byte order; reversing on little-endian hardware makes
            // the bytes big-endian, so session 2 is sent as 00 00 00 02.
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(LogNumber);
            }
            byte[] LogPacketCount = BitConverter.GetBytes(DLN);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(LogPacketCount);
            }
            byte[] Buffer1;
            Buffer1 = new byte[] { 0x23, 16, 84, (byte)(48 + Step), LogNumber[0], LogNumber[1], LogNumber[2], LogNumber[3], LogPacketCount[0], LogPacketCount[1], LogPacketCount[2], LogPacketCount[3], 0, 0, 0x0d, 0x0a };
            // For steps 1 and 2, the overwritten byte is the high byte of a number that is 0 in
            // those calls.
            if (isCH1_2 == 2)
            {
                switch (Step)
                {
                    case 1:
                        Buffer1[4] = (byte)CH_Num;
                        break;
                    case 2:
                        Buffer1[8] = (byte)CH_Num;
                        break;
                    case 3:
                        Buffer1[12] = (byte)CH_Num;
                        break;
                }
            }
            CheckSum = 0;
            string outputStr = "";
            // Byte 13 accumulates bytes 0 to 12 with byte arithmetic, so the checksum is their sum
            // modulo 256. For a step-1 request with zero numbers and channel, that is 0x23 + 0x10
            // + 0x54 + 0x31 = 0xB8.
            for (int i = 0; i < Buffer1.Length - 3; i++)
            {
                Buffer1[13] += Buffer1[i];
                CheckSum += Buffer1[i];
                outputStr += string.Format("{0:X}", Buffer1[i]) + ",";
            }
            // The frame is kept in TmpSendData for resends and for matching the reply type.
            _serialPort.Write(Buffer1, 0, Buffer1.Length);
            Console.WriteLine("Write Cmd" + outputStr);
            TmpSendData = Buffer1;
        }

        /// <summary>
        /// Writes the last frame again, up to three times in a row. The fourth call resets the
        /// count, shows the no-data message, stops the silence timer and zeroes progress, without
        /// changing mUartFunc.
        /// </summary>
        private void ReSendFunc()
        {
            if (ReCount < 3)
            {
                CheckSum = 0;
                string outputStr = "";
                for (int i = 0; i < TmpSendData.Length; i++)
                {
                    CheckSum += TmpSendData[i];
                    outputStr += string.Format("{0:X}", TmpSendData[i]) + ",";
                }
                Console.WriteLine("ReWrite Cmd" + outputStr);
                WindProbuffer.Clear();
                _serialPort.Write(TmpSendData, 0, TmpSendData.Length);
                ReCount++;
            }
            else
            {
                ReCount = 0;
                Dispatcher.Invoke(new System.Action(() =>
                {

                    ShowErrDialog(FindResource("Str_NoData").ToString());
                    mTimer.Stop();
                    DL_Progress.Value = 0;
                }));
            }
        }

        /// <summary>
        /// Removes the first sheet of the shared workbook.
        /// </summary>
        private void SheetClear()
        {
            Excel_Iworkbook.RemoveSheetAt(0);
        }

        /// <summary>
        /// Writes whatever sessions are pending, passing part number 0.
        /// </summary>
        private void Save_BT_Click(object sender, RoutedEventArgs e)
        {
            ExportToExcel(0);
        }

        /// <summary>
        /// Writes the first pending session as comma-separated text, whether the extension is csv
        /// or txt: key-value header lines, two blank lines, a column heading line, then one line
        /// per record. It returns 0 on success and -1 after an IOException, which it reports
        /// itself.
        /// </summary>
        private int ExportToTxt_CSV(int ExportTimes)
        {
            // The file name is the start time with separators and spaces removed and the first two
            // characters dropped, so a 19-character yyyy/MM/dd HH:mm:ss time becomes 12 digits.
            string LogTime = mDownloadDataList[0].DL_DataSection.StartTime.Replace("/", "");
            LogTime = LogTime.Replace(":", "");
            LogTime = LogTime.Replace(" ", "");
            LogTime = LogTime.Substring(2, LogTime.Length - 2);

            // Row times below count earlier parts from the unshifted part number.
            int ExportPart = ExportTimes;
            // Sessions larger than one part get a suffix: part 1 is written as -1 and part 2 as
            // -2, while a session that fits in one file gets none.
            if (mDownloadDataList[0].DL_DataSection.DataSize > MaxExcelRowSize)
            {
                ExportTimes++;
            }
            if (ExportTimes > 1)
            {
                LogTime += ("-" + (ExportTimes - 1));
            }

            FileStream fileStream = null;
            try
            {
                // FileMode.Create replaces an existing file of the same name.
                if (isCH1_2 == 2)
                {
                    fileStream = new FileStream(mFolderBrowserDialog.SelectedPath + "\\" + LogTime + "_CH" + (CH_Num + 1) + "." + ExportExtension, FileMode.Create);
                }
                else
                {
                    fileStream = new FileStream(mFolderBrowserDialog.SelectedPath + "\\" + LogTime + "." + ExportExtension, FileMode.Create);
                }
                byte[] FileTitle = Encoding.UTF8.GetBytes("Start Time," + mDownloadDataList[0].DL_DataSection.StartTime + "\n");
                fileStream.Write(FileTitle, 0, FileTitle.Length);

                FileTitle = Encoding.UTF8.GetBytes("Logging Interval," + mDownloadDataList[0].DL_DataSection.LogInterval + " Seconds\n");
                fileStream.Write(FileTitle, 0, FileTitle.Length);

                FileTitle = Encoding.UTF8.GetBytes("Wind Speed Unit," + mDownloadDataList[0].DL_DataSection.SpeedUnit + "\n");
                fileStream.Write(FileTitle, 0, FileTitle.Length);

                FileTitle = Encoding.UTF8.GetBytes("Temperature Unit," + mDownloadDataList[0].DL_DataSection.TemperatureUnit + "\n");
                fileStream.Write(FileTitle, 0, FileTitle.Length);

                FileTitle = Encoding.UTF8.GetBytes("Atmospheric Pressure Unit," + mDownloadDataList[0].DL_DataSection.PressureUnit + "\n");
                fileStream.Write(FileTitle, 0, FileTitle.Length);

                // DR receivers and transmitter type 1 add the direction unit and correction date
                // lines.
                if (mDownloadDataList[0].DL_DataSection.RXSN.Contains("DR") || mDataSection.WindPro_Tx_Type == 1)
                {
                    FileTitle = Encoding.UTF8.GetBytes("Wind Direction Unit,Degree\n");
                    fileStream.Write(FileTitle, 0, FileTitle.Length);

                    // The correction date comes from the first record of the session.
                    FileTitle = Encoding.UTF8.GetBytes("Direction Correction Time," + mDownloadDataList[0].DataList[0].CorrectionDate + "\n");
                    fileStream.Write(FileTitle, 0, FileTitle.Length);
                }

                FileTitle = Encoding.UTF8.GetBytes("Sensor Address," + mDownloadDataList[0].DL_DataSection.SensorAddress + "\n");
                fileStream.Write(FileTitle, 0, FileTitle.Length);
                if (mDownloadDataList[0].DL_DataSection.RXSN.Contains("DR") || mDataSection.WindPro_Tx_Type == 1)
                {
                    FileTitle = Encoding.UTF8.GetBytes("WL21 TX SN," + mDownloadDataList[0].DL_DataSection.TXSN + "\nWL21 RX SN," + mDownloadDataList[0].DL_DataSection.RXSN + "\n");
                    fileStream.Write(FileTitle, 0, FileTitle.Length);
                }
                else
                {
                    FileTitle = Encoding.UTF8.GetBytes("WR3PTX SN," + mDownloadDataList[0].DL_DataSection.TXSN + "\nWR3PRX SN," + mDownloadDataList[0].DL_DataSection.RXSN + "\n");
                    fileStream.Write(FileTitle, 0, FileTitle.Length);
                }

                // Type 2 adds the offset as a signed percentage, followed by the calibration rows.
                // Each of the six rows after the direction time prints "--" when
                // WindDirectionCalTime contains "--", and the stored value otherwise.
                if (isCH1_2 == 2)
                {
                    FileTitle = Encoding.UTF8.GetBytes("Velocity offset," + (mDataSection.VelocityOffset - 15) + "%" + "\nWindDirection Cal Time," + mDownloadDataList[0].DL_DataSection.WindDirectionCalTime + "\n");
                    fileStream.Write(FileTitle, 0, FileTitle.Length);
                    if (mDownloadDataList[0].DL_DataSection.WindDirectionCalTime.Contains("--"))
                    {
                        FileTitle = Encoding.UTF8.GetBytes("WindDirection Cal Value,--" + "\n");
                    }
                    else
                    {
                        // The direction value is prefixed with a minus sign, the sign with which
                        // ProcessData applied it.
                        FileTitle = Encoding.UTF8.GetBytes("WindDirection Cal Value,-" + mDownloadDataList[0].DL_DataSection.WindDirectionCalVal + "\n");
                    }
                    fileStream.Write(FileTitle, 0, FileTitle.Length);
                    if (mDownloadDataList[0].DL_DataSection.WindDirectionCalTime.Contains("--"))
                    {
                        FileTitle = Encoding.UTF8.GetBytes("WindSpeed Cal Time,--" + "\n");
                    }
                    else
                    {
                        FileTitle = Encoding.UTF8.GetBytes("WindSpeed Cal Time," + mDownloadDataList[0].DL_DataSection.WindSpeedCalTime + "\n");
                    }
                    fileStream.Write(FileTitle, 0, FileTitle.Length);
                    if (mDownloadDataList[0].DL_DataSection.WindDirectionCalTime.Contains("--"))
                    {
                        FileTitle = Encoding.UTF8.GetBytes("WindSpeed Cal 2 ms,--" + "\n");
                    }
                    else
                    {
                        FileTitle = Encoding.UTF8.GetBytes("WindSpeed Cal 2 ms," + mDownloadDataList[0].DL_DataSection.WindSpeedCalVal2 + "\n");
                    }
                    fileStream.Write(FileTitle, 0, FileTitle.Length);
                    if (mDownloadDataList[0].DL_DataSection.WindDirectionCalTime.Contains("--"))
                    {
                        FileTitle = Encoding.UTF8.GetBytes("WindSpeed Cal 5 ms,--" + "\n");
                    }
                    else
                    {
                        FileTitle = Encoding.UTF8.GetBytes("WindSpeed Cal 5 ms," + mDownloadDataList[0].DL_DataSection.WindSpeedCalVal5 + "\n");
                    }
                    fileStream.Write(FileTitle, 0, FileTitle.Length);
                    if (mDownloadDataList[0].DL_DataSection.WindDirectionCalTime.Contains("--"))
                    {
                        FileTitle = Encoding.UTF8.GetBytes("WindSpeed Cal 10 ms,--" + "\n");
                    }
                    else
                    {
                        FileTitle = Encoding.UTF8.GetBytes("WindSpeed Cal 10 ms," + mDownloadDataList[0].DL_DataSection.WindSpeedCalVal10 + "\n");
                    }
                    fileStream.Write(FileTitle, 0, FileTitle.Length);
                    if (mDownloadDataList[0].DL_DataSection.WindDirectionCalTime.Contains("--"))
                    {
                        FileTitle = Encoding.UTF8.GetBytes("WindSpeed Cal 15 ms,--" + "\n");
                    }
                    else
                    {
                        FileTitle = Encoding.UTF8.GetBytes("WindSpeed Cal 15 ms," + mDownloadDataList[0].DL_DataSection.WindSpeedCalVal15 + "\n");
                    }
                    fileStream.Write(FileTitle, 0, FileTitle.Length);
                    if (mDownloadDataList[0].DL_DataSection.WindDirectionCalTime.Contains("--"))
                    {
                        FileTitle = Encoding.UTF8.GetBytes("WindSpeed Cal 20 ms,--" + "\n");
                    }
                    else
                    {
                        FileTitle = Encoding.UTF8.GetBytes("WindSpeed Cal 20 ms," + mDownloadDataList[0].DL_DataSection.WindSpeedCalVal20 + "\n");
                    }
                    fileStream.Write(FileTitle, 0, FileTitle.Length);
                }

                // Column heading: DR receivers get both average and maximum speed, and the RSSI
                // column follows the same version thresholds as the rows below.
                string Title = "\n\nDate,Time,";
                if (mDownloadDataList[0].DL_DataSection.RXSN.Contains("DR"))
                {
                    Title += "AVG Wind Speed,MAX Wind Speed,";
                }
                else
                {
                    Title += "Wind Speed,";
                }
                Title += ("Temperature,Atmospheric Pressure,");
                if (mDownloadDataList[0].DL_DataSection.RXSN.Contains("DR") || mDataSection.WindPro_Tx_Type == 1)
                {
                    Title += ("Wind Degree,");
                    if (DeviceVersion >= 8)
                    {
                        Title += ("RSSI,");
                    }
                }
                else
                {
                    if (DeviceVersion >= 19)
                    {
                        Title += ("RSSI,");
                    }
                }
                Title += "\n";
                FileTitle = Encoding.UTF8.GetBytes(Title);
                fileStream.Write(FileTitle, 0, FileTitle.Length);

                for (int i = 0; i < mDownloadDataList[0].DataList.Count; i++)
                {
                    // Row time is the start plus (i + (part - 1) * MaxExcelRowSize) intervals.
                    // With a 2 s interval, part 2 and a 65000 limit, the first row falls 130000 s
                    // after the start.
                    DateTime CurrentTime = DateTime.Parse(mDownloadDataList[0].DL_DataSection.StartTime).AddSeconds(i * mDownloadDataList[0].DL_DataSection.LogInterval + mDownloadDataList[0].DL_DataSection.LogInterval * ((ExportPart - 1) * MaxExcelRowSize));
                    // The first column carries date and time; the second repeats the time alone.
                    Title = CurrentTime.ToString("dd/MM/yyyy HH:mm:ss") + ",";
                    Title += CurrentTime.ToString("HH:mm:ss") + ",";
                    Title += mDownloadDataList[0].DataList[i].WindSpeed + ",";
                    if (mDownloadDataList[0].DL_DataSection.RXSN.Contains("DR"))
                    {
                        Title += mDownloadDataList[0].DataList[i].MaxWindSpeed + ",";
                    }
                    Title += mDownloadDataList[0].DataList[i].Temperature + "," + mDownloadDataList[0].DataList[i].Pressure + ",";

                    // RSSI is a step number: -1 is TimeOut, and any other n spans -8n to -8n - 7
                    // dBm, so 5 prints -40dBm ~ -47dBm and 0 prints 0dBm ~ -7dBm.
                    int RSSIMultiNumber = int.Parse(mDownloadDataList[0].DataList[i].RSSI);
                    if (mDownloadDataList[0].DL_DataSection.RXSN.Contains("DR") || mDataSection.WindPro_Tx_Type == 1)
                    {
                        Title += (mDownloadDataList[0].DataList[i].Weathercock) + ",";
                        if (DeviceVersion >= 8)
                        {
                            if (RSSIMultiNumber == -1)
                            {
                                Title += ("TimeOut,");
                            }
                            else
                            {
                                Title += ((RSSIMultiNumber * (-8))) + "dBm ~ " + ((RSSIMultiNumber * (-8) - 7)) + "dBm,";
                            }
                        }
                    }
                    else
                    {
                        if (DeviceVersion >= 19)
                        {
                            if (RSSIMultiNumber == -1)
                            {
                                Title += ("TimeOut,");
                            }
                            else
                            {
                                Title += ((RSSIMultiNumber * (-8))) + "dBm ~ " + ((RSSIMultiNumber * (-8) - 7)) + "dBm,";
                            }
                        }
                    }
                    Title += "\n";
                    FileTitle = Encoding.UTF8.GetBytes(Title);
                    fileStream.Write(FileTitle, 0, FileTitle.Length);
                }
                fileStream.Close();
            }
            catch (System.IO.IOException e)
            {
                ShowErrDialog(FindResource("IOExceptionMsg").ToString());
                return -1;
            }
            finally
            {
                // A failed export closes the file too, so it is not left locked.
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
            return 0;
        }

        /// <summary>
        /// Writes the pending sessions and returns 0 on success, -1 after an I/O error and 2 when
        /// there is nothing to write; ProcessData clears its lists and moves on only on 0. Text
        /// formats go to ExportToTxt_CSV. Workbook formats get one file per pending session, each
        /// with header rows, a heading row and one row per record.
        /// </summary>
        private int ExportToExcel(int ExportTimes)
        {
            // CSV and TXT share the text writer, and only the extension differs. The workbook path
            // below handles xlsx and xls, and reports an empty download for every format.
            if ((ExportExtension == "csv" || ExportExtension == "txt") && mDownloadDataList.Count > 0)
            {
                if (mDownloadDataList[0].DataList.Count <= 0)
                {
                    // The message is shown from a background task while 2 is returned at once.
                    Task.Run(() =>
                    {
                        mTimer.Stop();
                        ShowErrDialog(FindResource("Str_NoDataExport").ToString() + "\nLog:" + mDownloadDataList[0].DL_DataSection.StartTime);
                    });
                    return 2;
                }
                return ExportToTxt_CSV(ExportTimes);
            }

            if (mDownloadDataList.Count > 0)
            {
                Console.WriteLine("Start Time" + mDL_List.DL_DataSection.StartTime);
                for (int j = 0; j < mDownloadDataList.Count; j++)
                {
                    // An empty session ends the export at once with 2.
                    if (mDownloadDataList[j].DataList.Count <= 0)
                    {
                        mTimer.Stop();
                        ShowErrDialog(FindResource("Str_NoDataExport").ToString() + "\nLog:" + mDownloadDataList[0].DL_DataSection.StartTime);
                        return 2;
                    }
                    // Text formats returned above, so here the extension is xlsx or xls. A new
                    // workbook per session means each file starts empty.
                    switch (ExportExtension)
                    {
                        case "xlsx":
                            Excel_Iworkbook = new XSSFWorkbook();
                            break;
                        case "xls":
                            Excel_Iworkbook = new HSSFWorkbook();
                            break;
                    }
                    // The sheet name follows the receiver family.
                    if (mDownloadDataList[j].DL_DataSection.RXSN.Contains("DR") || mDataSection.WindPro_Tx_Type == 1)
                    {
                        Excel_Iworkbook.CreateSheet("WL21");
                        InfoSheet = Excel_Iworkbook.GetSheet("WL21");
                    }
                    else
                    {
                        Excel_Iworkbook.CreateSheet("WindPro_WR3_DataLog_DL");
                        InfoSheet = Excel_Iworkbook.GetSheet("WindPro_WR3_DataLog_DL");
                    }


                    // Styles are created for each workbook, because a style belongs to the
                    // workbook that created it.
                    NPOI.SS.UserModel.ICellStyle defaultCellStyle = Excel_Iworkbook.CreateCellStyle();
                    NPOI.SS.UserModel.ICellStyle dateCellStyle = Excel_Iworkbook.CreateCellStyle();
                    NPOI.SS.UserModel.ICellStyle timeCellStyle = Excel_Iworkbook.CreateCellStyle();
                    NPOI.SS.UserModel.ICellStyle float1CellStyle = Excel_Iworkbook.CreateCellStyle();
                    NPOI.SS.UserModel.ICellStyle IntCellStyle = Excel_Iworkbook.CreateCellStyle();
                    NPOI.SS.UserModel.ICellStyle generalStyle = Excel_Iworkbook.CreateCellStyle();
                    NPOI.SS.UserModel.ICreationHelper createHelper = Excel_Iworkbook.GetCreationHelper();

                    //set cell styles
                    defaultCellStyle.DataFormat = createHelper.CreateDataFormat().GetFormat("DD/MM/YY HH:mm");
                    dateCellStyle.DataFormat = createHelper.CreateDataFormat().GetFormat("yyyy/MM/dd");
                    timeCellStyle.DataFormat = createHelper.CreateDataFormat().GetFormat("HH:mm:ss");
                    float1CellStyle.DataFormat = createHelper.CreateDataFormat().GetFormat("0.0");
                    IntCellStyle.DataFormat = createHelper.CreateDataFormat().GetFormat("0");
                    generalStyle.DataFormat = createHelper.CreateDataFormat().GetFormat("G");

                    //=============row create==================
                    for (int i = 0; i < mDownloadDataList[j].DataList.Count + 30; i++)
                    {
                        InfoSheet.CreateRow(i); //create row;
                        SheetRow = InfoSheet.GetRow(i);
                        SheetRow.CreateCell(0); //cell 0 A
                        SheetRow.CreateCell(1); //cell 1 B
                        SheetRow.CreateCell(2);
                        SheetRow.CreateCell(3);
                        SheetRow.CreateCell(4);
                        SheetRow.CreateCell(5);
                        SheetRow.CreateCell(6);
                        SheetRow.CreateCell(7);
                        SheetRow.CreateCell(8);
                        SheetRow.CreateCell(9);
                    }
                    //=============row create==================

                    //=============set column width==================
                    InfoSheet.SetColumnWidth(0, 20 * 320);
                    InfoSheet.SetColumnWidth(1, 12 * 320);
                    InfoSheet.SetColumnWidth(2, 8 * 320);
                    InfoSheet.SetColumnWidth(3, 3072);
                    InfoSheet.SetColumnWidth(4, 3072);
                    InfoSheet.SetColumnWidth(5, 5632);
                    //=============set column width==================
                    int RowIndex = 0;
                    SheetRow = InfoSheet.GetRow(RowIndex);
                    SheetRow.GetCell(0).SetCellValue("Start Time");
                    SheetRow.GetCell(1).SetCellValue((mDownloadDataList[j].DL_DataSection.StartTime));

                    RowIndex++;
                    SheetRow = InfoSheet.GetRow(RowIndex);
                    SheetRow.GetCell(0).SetCellValue("Logging Interval");
                    SheetRow.GetCell(1).SetCellValue(mDownloadDataList[j].DL_DataSection.LogInterval + " Seconds");

                    RowIndex++;
                    SheetRow = InfoSheet.GetRow(RowIndex);
                    SheetRow.GetCell(0).SetCellValue("Wind Speed Unit");
                    SheetRow.GetCell(1).SetCellValue((mDownloadDataList[j].DL_DataSection.SpeedUnit));

                    RowIndex++;
                    SheetRow = InfoSheet.GetRow(RowIndex);
                    SheetRow.GetCell(0).SetCellValue("Temperature Unit");
                    SheetRow.GetCell(1).SetCellValue((mDownloadDataList[j].DL_DataSection.TemperatureUnit));

                    RowIndex++;
                    SheetRow = InfoSheet.GetRow(RowIndex);
                    SheetRow.GetCell(0).SetCellValue("Atmospheric Pressure Unit");
                    SheetRow.GetCell(1).SetCellValue((mDownloadDataList[j].DL_DataSection.PressureUnit));

                    // DR receivers and transmitter type 1 get two extra rows, which shift every
                    // later row down by two.
                    if (mDownloadDataList[j].DL_DataSection.RXSN.Contains("DR") || mDataSection.WindPro_Tx_Type == 1)
                    {
                        RowIndex++;
                        SheetRow = InfoSheet.GetRow(RowIndex);
                        SheetRow.GetCell(0).SetCellValue("Wind Direction Unit");
                        SheetRow.GetCell(1).SetCellValue("Degree");

                        RowIndex++;
                        SheetRow = InfoSheet.GetRow(RowIndex);
                        SheetRow.GetCell(0).SetCellValue("Direction Correction Time");
                        if (mDownloadDataList[j].DataList.Count > 0)
                        {
                            SheetRow.GetCell(1).SetCellValue((mDownloadDataList[j].DataList[0].CorrectionDate));
                        }
                    }

                    RowIndex++;
                    SheetRow = InfoSheet.GetRow(RowIndex);
                    SheetRow.GetCell(0).SetCellValue("Sensor Address");
                    SheetRow.GetCell(1).SetCellValue(mDownloadDataList[j].DL_DataSection.SensorAddress);
                    if (mDownloadDataList[j].DL_DataSection.RXSN.Contains("DR") || mDataSection.WindPro_Tx_Type == 1)
                    {
                        RowIndex++;
                        SheetRow = InfoSheet.GetRow(RowIndex);
                        SheetRow.GetCell(0).SetCellValue("WL21 TX SN");
                        SheetRow.GetCell(1).SetCellValue((mDownloadDataList[j].DL_DataSection.TXSN));

                        RowIndex++;
                        SheetRow = InfoSheet.GetRow(RowIndex);
                        SheetRow.GetCell(0).SetCellValue("WL21 RX SN");
                        SheetRow.GetCell(1).SetCellValue((mDownloadDataList[j].DL_DataSection.RXSN));
                    }
                    else
                    {
                        RowIndex++;
                        SheetRow = InfoSheet.GetRow(RowIndex);
                        SheetRow.GetCell(0).SetCellValue("WR3PTX SN");
                        SheetRow.GetCell(1).SetCellValue((mDownloadDataList[j].DL_DataSection.TXSN));

                        RowIndex++;
                        SheetRow = InfoSheet.GetRow(RowIndex);
                        SheetRow.GetCell(0).SetCellValue("WR3PRX SN");
                        SheetRow.GetCell(1).SetCellValue((mDownloadDataList[j].DL_DataSection.RXSN));
                    }

                    if (isCH1_2 == 2)
                    {
                        RowIndex++;
                        SheetRow = InfoSheet.GetRow(RowIndex);
                        SheetRow.GetCell(0).SetCellValue("Velocity offset");
                        SheetRow.GetCell(1).SetCellValue((mDataSection.VelocityOffset - 15) + "%");

                        RowIndex++;
                        SheetRow = InfoSheet.GetRow(RowIndex);
                        SheetRow.GetCell(0).SetCellValue("WindDirection Cal Time");
                        SheetRow.GetCell(1).SetCellValue((mDownloadDataList[j].DL_DataSection.WindDirectionCalTime));

                        RowIndex++;
                        SheetRow = InfoSheet.GetRow(RowIndex);
                        SheetRow.GetCell(0).SetCellValue("WindDirection Cal Value");
                        if (mDownloadDataList[j].DL_DataSection.WindDirectionCalTime.Contains("--"))
                        {
                            SheetRow.GetCell(1).SetCellValue("--");
                        }
                        else
                        {
                            SheetRow.GetCell(1).SetCellValue((mDownloadDataList[j].DL_DataSection.WindDirectionCalVal));
                        }

                        RowIndex++;
                        SheetRow = InfoSheet.GetRow(RowIndex);
                        SheetRow.GetCell(0).SetCellValue("WindSpeed Cal Time");
                        if (mDownloadDataList[j].DL_DataSection.WindDirectionCalTime.Contains("--"))
                        {
                            SheetRow.GetCell(1).SetCellValue("--");
                        }
                        else
                        {
                            SheetRow.GetCell(1).SetCellValue((mDownloadDataList[j].DL_DataSection.WindSpeedCalTime));
                        }

                        RowIndex++;
                        SheetRow = InfoSheet.GetRow(RowIndex);
                        SheetRow.GetCell(0).SetCellValue("WindSpeed Cal 2 ms");
                        if (mDownloadDataList[j].DL_DataSection.WindDirectionCalTime.Contains("--"))
                        {
                            SheetRow.GetCell(1).SetCellValue("--");
                        }
                        else
                        {
                            SheetRow.GetCell(1).SetCellValue((mDownloadDataList[j].DL_DataSection.WindSpeedCalVal2));
                        }

                        RowIndex++;
                        SheetRow = InfoSheet.GetRow(RowIndex);
                        SheetRow.GetCell(0).SetCellValue("WindSpeed Cal 5 ms");
                        if (mDownloadDataList[j].DL_DataSection.WindDirectionCalTime.Contains("--"))
                        {
                            SheetRow.GetCell(1).SetCellValue("--");
                        }
                        else
                        {
                            SheetRow.GetCell(1).SetCellValue((mDownloadDataList[j].DL_DataSection.WindSpeedCalVal5));
                        }

                        RowIndex++;
                        SheetRow = InfoSheet.GetRow(RowIndex);
                        SheetRow.GetCell(0).SetCellValue("WindSpeed Cal 10 ms");
                        if (mDownloadDataList[j].DL_DataSection.WindDirectionCalTime.Contains("--"))
                        {
                            SheetRow.GetCell(1).SetCellValue("--");
                        }
                        else
                        {
                            SheetRow.GetCell(1).SetCellValue((mDownloadDataList[j].DL_DataSection.WindSpeedCalVal10));
                        }

                        RowIndex++;
                        SheetRow = InfoSheet.GetRow(RowIndex);
                        SheetRow.GetCell(0).SetCellValue("WindSpeed Cal 15 ms");
                        if (mDownloadDataList[j].DL_DataSection.WindDirectionCalTime.Contains("--"))
                        {
                            SheetRow.GetCell(1).SetCellValue("--");
                        }
                        else
                        {
                            SheetRow.GetCell(1).SetCellValue((mDownloadDataList[j].DL_DataSection.WindSpeedCalVal15));
                        }

                        RowIndex++;
                        SheetRow = InfoSheet.GetRow(RowIndex);
                        SheetRow.GetCell(0).SetCellValue("WindSpeed Cal 20 ms");
                        if (mDownloadDataList[j].DL_DataSection.WindDirectionCalTime.Contains("--"))
                        {
                            SheetRow.GetCell(1).SetCellValue("--");
                        }
                        else
                        {
                            SheetRow.GetCell(1).SetCellValue((mDownloadDataList[j].DL_DataSection.WindSpeedCalVal20));
                        }
                    }
                    // Two blank rows separate the header block from the column headings.
                    RowIndex += 3;
                    SheetRow = InfoSheet.GetRow(RowIndex);
                    SheetRow.GetCell(0).SetCellValue("Date");
                    SheetRow.GetCell(1).SetCellValue("Time");
                    // WL21APP is 1 when the MAX column exists, pushing the later columns one place
                    // to the right.
                    int WL21APP = 0;
                    if (mDownloadDataList[j].DL_DataSection.RXSN.Contains("DR"))
                    {
                        WL21APP = 1;
                        SheetRow.GetCell(2).SetCellValue("AVG Wind Speed");
                        SheetRow.GetCell(3).SetCellValue("MAX Wind Speed");
                    }
                    else
                    {
                        SheetRow.GetCell(2).SetCellValue("Wind Speed");
                    }
                    SheetRow.GetCell(3 + WL21APP).SetCellValue("Temperature");
                    SheetRow.GetCell(4 + WL21APP).SetCellValue("Atmospheric Pressure");
                    if (mDownloadDataList[j].DL_DataSection.RXSN.Contains("DR") || mDataSection.WindPro_Tx_Type == 1)
                    {
                        SheetRow.GetCell(5 + WL21APP).SetCellValue("Wind Degree");
                        if (DeviceVersion >= 8)
                        {
                            SheetRow.GetCell(6 + WL21APP).SetCellValue("RSSI");
                        }
                    }
                    else
                    {
                        if (DeviceVersion >= 19)
                        {
                            SheetRow.GetCell(5 + WL21APP).SetCellValue("RSSI");
                        }
                    }
                    // First data row, counted through the header block: unit rows 0 to 4, sensor
                    // address 5, serial numbers 6 and 7, heading at 10 and data at 11. The two DR
                    // rows move it to 13, and the nine type-2 rows add 9, so it is at most 22.
                    int mrowIndex = 11;
                    if (mDownloadDataList[j].DL_DataSection.RXSN.Contains("DR") || mDataSection.WindPro_Tx_Type == 1)
                    {
                        mrowIndex = 13;
                    }
                    if (isCH1_2 == 2)
                    {
                        mrowIndex += 9;
                    }
                    //================set value row cell============
                    for (int i = mrowIndex; i < mDownloadDataList[j].DataList.Count + mrowIndex; i++)
                    {
                        SheetRow = InfoSheet.GetRow(i);
                        // Same time rule as the text writer; ExportTimes is still the unshifted
                        // part number here, because the suffix adjustment comes after this loop.
                        DateTime CurrentTime = DateTime.Parse(mDownloadDataList[j].DL_DataSection.StartTime).AddSeconds((i - mrowIndex) * mDownloadDataList[j].DL_DataSection.LogInterval + mDownloadDataList[j].DL_DataSection.LogInterval * ((ExportTimes - 1) * MaxExcelRowSize));
                        // Both cells hold the DateTime; the styles below show it as date with time
                        // and as time only.
                        SheetRow.GetCell(0).SetCellValue(CurrentTime);
                        SheetRow.GetCell(1).SetCellValue(CurrentTime);
                        SheetRow.GetCell(2).SetCellValue(mDownloadDataList[j].DataList[i - mrowIndex].WindSpeed);

                        if (mDownloadDataList[j].DL_DataSection.RXSN.Contains("DR"))
                        {
                            SheetRow.GetCell(3).SetCellValue(mDownloadDataList[j].DataList[i - mrowIndex].MaxWindSpeed);
                        }
                        SheetRow.GetCell(3 + WL21APP).SetCellValue(mDownloadDataList[j].DataList[i - mrowIndex].Temperature);
                        SheetRow.GetCell(4 + WL21APP).SetCellValue(mDownloadDataList[j].DataList[i - mrowIndex].Pressure);

                        int RSSIMultiNumber = int.Parse(mDownloadDataList[j].DataList[i - mrowIndex].RSSI);
                        if (mDownloadDataList[j].DL_DataSection.RXSN.Contains("DR") || mDataSection.WindPro_Tx_Type == 1)
                        {
                            SheetRow.GetCell(5 + WL21APP).SetCellValue(mDownloadDataList[j].DataList[i - mrowIndex].Weathercock);
                            if (DeviceVersion >= 8)
                            {
                                if (RSSIMultiNumber == -1)
                                {
                                    SheetRow.GetCell(6 + WL21APP).SetCellValue("TimeOut");
                                }
                                else
                                {
                                    SheetRow.GetCell(6 + WL21APP).SetCellValue((RSSIMultiNumber * (-8)) + "dBm ~ " + ((RSSIMultiNumber * (-8) - 7)) + "dBm");
                                }
                            }
                        }
                        else
                        {
                            if (DeviceVersion >= 19)
                            {
                                if (RSSIMultiNumber == -1)
                                {
                                    SheetRow.GetCell(5 + WL21APP).SetCellValue("TimeOut");
                                }
                                else
                                {
                                    SheetRow.GetCell(5 + WL21APP).SetCellValue((RSSIMultiNumber * (-8)) + "dBm ~ " + ((RSSIMultiNumber * (-8) - 7)) + "dBm");
                                }
                            }
                        }
                        // Columns 0 to 5 are styled, with column 5 using the whole-number format.
                        SheetRow.GetCell(0).CellStyle = defaultCellStyle;
                        SheetRow.GetCell(1).CellStyle = timeCellStyle;
                        SheetRow.GetCell(2).CellStyle = generalStyle;
                        SheetRow.GetCell(3).CellStyle = generalStyle;
                        SheetRow.GetCell(4).CellStyle = generalStyle;
                        SheetRow.GetCell(5).CellStyle = IntCellStyle;
                    }
                    //==========================end==============
                    string LogTime = mDownloadDataList[j].DL_DataSection.StartTime.Replace("/", "");
                    LogTime = LogTime.Replace(":", "");
                    LogTime = LogTime.Replace(" ", "");
                    LogTime = LogTime.Substring(2, LogTime.Length - 2);

                    // Same suffix rule as the text writer; the increment happens after the row
                    // times have been computed.
                    if (mDownloadDataList[j].DL_DataSection.DataSize > MaxExcelRowSize)
                    {
                        ExportTimes++;
                    }
                    if (ExportTimes > 1)
                    {
                        LogTime += ("-" + (ExportTimes - 1));
                    }

                    FileStream fileStream = null;
                    try
                    {
                        if (isCH1_2 == 2)
                        {
                            // The workbook is written and closed before the stream, and the
                            // finally block closes the stream again on any exit.
                            fileStream = new FileStream(mFolderBrowserDialog.SelectedPath + "\\" + LogTime + "_CH" + (CH_Num + 1) + "." + ExportExtension, FileMode.Create);
                            Excel_Iworkbook.Write(fileStream);
                            Excel_Iworkbook.Close();
                            fileStream.Close();
                        }
                        else
                        {
                            fileStream = new FileStream(mFolderBrowserDialog.SelectedPath + "\\" + LogTime + "." + ExportExtension, FileMode.Create);
                            Excel_Iworkbook.Write(fileStream);
                            Excel_Iworkbook.Close();
                            fileStream.Close();
                        }
                    }
                    catch (System.IO.IOException e)
                    {
                        ShowErrDialog(FindResource("IOExceptionMsg").ToString());
                        return -1;
                    }
                    finally
                    {
                        if (fileStream != null)
                        {
                            fileStream.Close();
                        }
                    }
                }
            }
            else
            {
                // With no pending sessions, the message is shown from a background task and 2 is
                // returned.
                Task.Run(() =>
                {
                    mTimer.Stop();
                    ShowErrDialog(FindResource("Str_NoDataExport").ToString());
                });
                return 2;
            }
            return 0;
        }

        /// <summary>
        /// Casts its argument to a string and passes it to the example writer.
        /// </summary>
        public void ParameterRun(Object ms)
        {
            testExcel.Write_to_xlsx((String)ms);

        }

        /// <summary>
        /// Starts detection on an open port: it arms the 3 s timeout, resets the count, clears the
        /// list and selections, and sends step 1. The reply sets the count and device type; headers
        /// follow only if IsQueryFlag is set.
        /// </summary>
        private void DetectDev_BT_Click(object sender, RoutedEventArgs e)
        {
            if (_serialPort != null && _serialPort.IsOpen)
            {
                mDetectCmdTimer.Start();
                DL_LSC = 0;
                mUartFunc = UartFunc.DataDL;
                DataLogFileList.Items.Clear();
                mDataSectionList.Clear();
                mDLI_List.Clear();
                WriteDLCmd(1, 0, 0); //Get Log Count.
            }
        }

        /// <summary>
        /// Reloads the header list from a device already detected. The flag makes the step-1 reply
        /// request header 0, and QueryDLICnt restarts at 0 so headers are stored under keys from 0
        /// upward.
        /// </summary>
        private void Query_BT_Click(object sender, RoutedEventArgs e)
        {
            if (DL_LSC > 0 && _serialPort != null && _serialPort.IsOpen)
            {
                IsQueryFlag = true;
                mUartFunc = UartFunc.DataDL;
                DataLogFileList.Items.Clear();
                mDataSectionList.Clear();
                mDLI_List.Clear();
                WriteDLCmd(1, 0, 0); //Get Log Count.
                SelectAllCHBox.IsChecked = false;
                QueryDLICnt = 0;
            }
        }

        /// <summary>
        /// Starts downloading the checked sessions once a folder is chosen. It refuses the run if
        /// any checked header has end address 16777215; otherwise it loads the lowest checked
        /// session, computes its packet count, sends the first step-3 request and shows the
        /// progress overlay. The remaining sessions follow one by one from ProcessData.
        /// </summary>
        private void Download_BT_Click(object sender, RoutedEventArgs e)
        {
            if (mDLI_List.Count <= 0)
            {
                return;
            }
            if (_serialPort != null)
            {
                if (_serialPort.IsOpen)
                {
                    this.Dispatcher.Invoke(new System.Action(() =>
                    {
                        if (mFolderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {

                            DLN = 0;
                            mLogDataPacketList.Clear();
                            mDownloadDataList.Clear();
                            // For type 2, the menu units replace every header's units, so decoding
                            // and labels use the user's choice.
                            if (isCH1_2 == 2)
                            {
                                for (int i = 0; i < mDataSectionList.Count; i++)
                                {
                                    mDataSectionList[i].TemperatureUnit = TemperatureUnits[MenuTempUnit];
                                    mDataSectionList[i].PressureUnit = PressureUnits[MenuPressureUnit];
                                    mDataSectionList[i].SpeedUnit = WindSpeedUnits[MenuWindSpeedUnit];
                                    mDataSectionList[i].WindSpeedChangeVal = MenuWindSpeedUnit;
                                    mDataSectionList[i].WindPressureChangeVal = MenuPressureUnit;
                                    mDataSectionList[i].WindTemperatureChangeVal = MenuTempUnit;
                                }
                            }
                            bool errFlag = false;
                            string errLogTime = "";
                            for (int i = 0; i < mDLI_List.Count; i++)
                            {
                                int index = mDLI_List.ElementAt(i).Key;
                                // 16777215 is 24 set bits. Any checked session with that end
                                // address stops the run, and the message names the last one found.
                                if (mDataSectionList[index].EndAddress == 16777215)
                                {
                                    errFlag = true;
                                    errLogTime = mDataSectionList[index].StartTime;
                                }
                            }
                            if (errFlag)
                            {
                                if (MessageBox.Show(FindResource("Str_EndAddrFFFFFF").ToString() + "\nLog: " + errLogTime, FindResource("Str_Error").ToString(), MessageBoxButton.OK, MessageBoxImage.Information) == MessageBoxResult.OK)
                                {
                                    DL_Progress.Value = 0;
                                    return;
                                }
                                return;
                            }
                            // mDLI_List is kept in ascending key order, so First is the lowest
                            // checked session.
                            DLI = mDLI_List.First().Key; //Default DL 0st Item
                            mDataSection = mDataSectionList[DLI];
                            // Download mode and a cleared failure flag are set before the first
                            // request, so its reply is handled.
                            mUartFunc = UartFunc.DataDL;
                            isthislogfail = false;
                            mTimer.Start();
                            // PacketCount is computed before the first request is sent, because
                            // the reply handler on the serial thread compares against it.
                            PacketCount = (mDataSection.DataSize / 3);
                            if (mDataSection.DataSize % 3 > 0)
                            {
                                PacketCount++;
                            }
                            WriteDLCmd(3, DLI, 0); //Start Download
                            DL_Progress.Value = 0;
                            // The overlay switches to its progress layout; ProcessData updates the
                            // bar from the serial thread through Dispatcher.
                            DownloadLayout.Visibility = Visibility.Visible;
                            GrayLayout.Visibility = Visibility.Visible;
                            DL_Progress.Visibility = Visibility.Visible;
                            DL_OK_BT.Visibility = Visibility.Hidden;
                            DL_DownMsg_TB.Visibility = Visibility.Hidden;
                            DL_DownMsg_TB.Text = "Download is compeleted.";
                            DL_Percentage_TB.Visibility = Visibility.Visible;
                            DL_NowFile_TB.Visibility = Visibility.Visible;
                            DL_Cancel_BT.Visibility = Visibility.Visible;
                            DL_Title_TB.Visibility = Visibility.Visible;
                        }
                    }));
                }
                else
                {
                    ShowErrDialog(FindResource("SerialPortDisconnect").ToString());
                    DL_Progress.Value = 0;
                }
            }
            else
            {
                ShowErrDialog(FindResource("SerialPortDisconnect").ToString());
                DL_Progress.Value = 0;
            }
        }

        private void Menu_Type_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Select-all box: rebuilds mDLI_List with every session, or empties it, and recreates each
        /// list checkbox in the same state. IsChecked is set before the handlers are attached, so
        /// the rebuild raises no per-item events and mDLI_List stays as built.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.CheckBox mcb = (System.Windows.Controls.CheckBox)sender;
            if (mcb.IsChecked.Value)
            {
                mDLI_List.Clear();
                for (int i = 0; i < DataLogFileList.Items.Count; i++)
                {
                    // Key and sequence are both i, which is already the sorted form
                    // ProcessCheckBoxEvent would produce.
                    mDLI_List.Add(i, i);
                }
                Download_BT.IsEnabled = true;
            }
            else
            {
                Download_BT.IsEnabled = false;

                mDLI_List.Clear();
            }
            DataLogFileList.Items.Clear();
            for (int i = 0; i < mDataSectionList.Count; i++)
            {
                Dispatcher.Invoke(new System.Action(() =>
                {
                    System.Windows.Controls.CheckBox itemCb = new System.Windows.Controls.CheckBox();
                    itemCb.Tag = i;
                    itemCb.IsChecked = mcb.IsChecked.Value;
                    itemCb.Checked += new RoutedEventHandler(MListBoxItem_Checked);
                    itemCb.Unchecked += new RoutedEventHandler(MListBoxItem_Checked);
                    itemCb.FontSize = 16;
                    itemCb.Height = 24;
                    itemCb.Content = mDataSectionList[i].StartTime;
                    DataLogFileList.Items.Add(itemCb);
                }));
            }
        }

        /// <summary>
        /// Passes the checkbox's Tag, its session number, to ProcessCheckBoxEvent for both checking
        /// and unchecking.
        /// </summary>
        private void MListBoxItem_Checked(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.CheckBox mCh = (System.Windows.Controls.CheckBox)sender;
            ProcessCheckBoxEvent((int)mCh.Tag, mCh);
        }

        /// <summary>
        /// Adds or removes the session, sorts the map by key and renumbers the values from 0
        /// upward. Checking 5 and then 2 gives {5:0, 2:0}, sorted {2, 5}, renumbered {2:0, 5:1}.
        /// The download button is enabled while anything is checked.
        /// </summary>
        private void ProcessCheckBoxEvent(int index, System.Windows.Controls.CheckBox mCh)
        {
            if (mCh.IsChecked == true)
            {
                mDLI_List.Add(index, 0);
                Console.WriteLine("Add " + index);
            }
            else
            {
                mDLI_List.Remove(index);
                Console.WriteLine("Remove " + index);
            }
            mDLI_List = mDLI_List.OrderBy(o => o.Key).ToDictionary(p => p.Key, p => p.Value);
            for (int i = 0; i < mDLI_List.Count; i++)
            {
                mDLI_List[mDLI_List.ElementAt(i).Key] = i; //to sort sequence
            }
            // DLI follows the last toggled box here; Download_BT_Click replaces it with the lowest
            // checked session before use.
            DLI = index;
            if (mDLI_List.Count > 0)
            {
                Download_BT.IsEnabled = true;
            }
            else
            {
                Download_BT.IsEnabled = false;
            }
        }

        /// <summary>
        /// Clicking a row toggles its checkbox, and the change raises the Checked or Unchecked
        /// handler.
        /// </summary>
        private void DataLogFileList_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (DataLogFileList.SelectedItem == null)
            {
                return;
            }
            System.Windows.Controls.CheckBox mcb = (System.Windows.Controls.CheckBox)DataLogFileList.SelectedItem;
            mcb.IsChecked = !mcb.IsChecked;
        }

        /// <summary>
        /// The clicked item's TabIndex picks the format. The workbook choices also set the rows per
        /// file, while the text choices keep the current limit.
        /// </summary>
        private void Menu_Ex_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mi = (MenuItem)sender;
            Ex_Menu_Item.Header = mi.Header.ToString();
            Ex_Menu_Item.TabIndex = mi.TabIndex;
            switch (Ex_Menu_Item.TabIndex)
            {
                case 0:
                    ExportExtension = "csv";
                    break;
                case 1:
                    ExportExtension = "txt";
                    break;
                case 2:
                    Excel_Iworkbook = new XSSFWorkbook();
                    ExportExtension = "xlsx";
                    MaxExcelRowSize = 500000;
                    break;
                case 3:
                    Excel_Iworkbook = new HSSFWorkbook();
                    ExportExtension = "xls";
                    MaxExcelRowSize = 65000;
                    break;
            }
        }

        /// <summary>
        /// Cancel switches to None, so later replies are discarded and the silence counter stops
        /// resending. OK after a failed write restores the progress view and continues with the
        /// next checked session; otherwise OK closes the overlay and ends the mode.
        /// </summary>
        private void DLLayout_BT_Click(object sender, RoutedEventArgs e)
        {
            if (((System.Windows.Controls.Button)sender).Name == "DL_Cancel_BT")
            {
                DL_Progress.Visibility = Visibility.Hidden;
                DL_OK_BT.Visibility = Visibility.Visible;
                DL_DownMsg_TB.Text = "Download is terminated.";
                DL_DownMsg_TB.Visibility = Visibility.Visible;
                DL_Percentage_TB.Visibility = Visibility.Hidden;
                DL_NowFile_TB.Visibility = Visibility.Hidden;
                DL_Cancel_BT.Visibility = Visibility.Hidden;
                DL_Title_TB.Visibility = Visibility.Hidden;
                mUartFunc = UartFunc.None;
            }
            else
            {
                if (isthislogfail)
                {
                    isthislogfail = false;
                    ReturnDialog();
                    NextLogCmd();
                }
                else
                {
                    DownloadLayout.Visibility = Visibility.Hidden;
                    GrayLayout.Visibility = Visibility.Hidden;
                    mUartFunc = UartFunc.None;
                }
            }

        }

        private void Progress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {

        }

        /// <summary>
        /// Each menu handler copies the clicked item's header and TabIndex to its parent menu and
        /// stores the TabIndex as the chosen unit or channel.
        /// </summary>
        private void Menu_WindSpeed_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mi = (MenuItem)sender;
            WindSpeed_Menu_Item.Header = mi.Header.ToString();
            WindSpeed_Menu_Item.TabIndex = mi.TabIndex;
            MenuWindSpeedUnit = WindSpeed_Menu_Item.TabIndex;
        }

        private void Menu_AirPressure_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mi = (MenuItem)sender;
            AirPressure_Menu_Item.Header = mi.Header.ToString();
            AirPressure_Menu_Item.TabIndex = mi.TabIndex;
            MenuPressureUnit = AirPressure_Menu_Item.TabIndex;
        }

        private void Menu_AirTemp_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mi = (MenuItem)sender;
            AirTemp_Menu_Item.Header = mi.Header.ToString();
            AirTemp_Menu_Item.TabIndex = mi.TabIndex;
            MenuTempUnit = AirTemp_Menu_Item.TabIndex;
        }

        private void Menu_CH_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mi = (MenuItem)sender;
            CH_Menu_Item.Header = mi.Header.ToString();
            CH_Menu_Item.TabIndex = mi.TabIndex;
            CH_Num = CH_Menu_Item.TabIndex;
        }

        private void OnAboutDialogCloseEvent(object sender, RoutedEventArgs e)
        {
            AboutDialog.Visibility = Visibility.Hidden;
            GrayLayout.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Closes the overlay and, on interrupt, stops handling serial replies.
        /// </summary>
        private void Chy_DL_Dialog_Event(bool IsInterrupt)
        {
            DownloadLayout.Visibility = Visibility.Hidden;
            GrayLayout.Visibility = Visibility.Hidden;
            if (IsInterrupt)
            {
                mUartFunc = UartFunc.None;
            }
        }

        /// <summary>
        /// Reuses the download overlay as a message box, with progress hidden and the message and
        /// OK shown. Dispatcher.Invoke lets timer, serial and task threads call it.
        /// </summary>
        private void ShowErrDialog(String str)
        {
            Dispatcher.Invoke(new System.Action(() =>
            {
                DownloadLayout.Visibility = Visibility.Visible;
                GrayLayout.Visibility = Visibility.Visible;
                DL_Progress.Visibility = Visibility.Hidden;
                DL_OK_BT.Visibility = Visibility.Visible;
                DL_DownMsg_TB.Text = str;
                DL_DownMsg_TB.Visibility = Visibility.Visible;
                DL_Percentage_TB.Visibility = Visibility.Hidden;
                DL_NowFile_TB.Visibility = Visibility.Hidden;
                DL_Cancel_BT.Visibility = Visibility.Hidden;
                DL_Title_TB.Visibility = Visibility.Hidden;
            }));
        }
        /// <summary>
        /// Puts the overlay back into its progress layout before a paused download resumes.
        /// </summary>
        private void ReturnDialog()
        {
            Dispatcher.Invoke(new System.Action(() =>
            {
                DownloadLayout.Visibility = Visibility.Visible;
                GrayLayout.Visibility = Visibility.Visible;
                DL_Progress.Visibility = Visibility.Visible;
                DL_OK_BT.Visibility = Visibility.Hidden;
                DL_DownMsg_TB.Visibility = Visibility.Hidden;
                DL_DownMsg_TB.Text = "Download is compeleted.";
                DL_Percentage_TB.Visibility = Visibility.Visible;
                DL_NowFile_TB.Visibility = Visibility.Visible;
                DL_Cancel_BT.Visibility = Visibility.Visible;
                DL_Title_TB.Visibility = Visibility.Visible;
            }));
        }

        private void OnMinimizeButtonClick(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void OnMaximizeRestoreButtonClick(object sender, RoutedEventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                this.WindowState = WindowState.Normal;
            }
            else if (this.WindowState == WindowState.Normal)
            {
                this.WindowState = WindowState.Maximized;
            }
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://www.vendor.example");
        }

        /// <summary>
        /// Closes and disposes an open port, closes the window and then ends the process, which
        /// also stops the timer and serial threads.
        /// </summary>
        private void OnCloseButtonClick(object sender, RoutedEventArgs e)
        {
            if (_serialPort != null)
            {
                if (_serialPort.IsOpen)
                {
                    _serialPort.Close();
                    _serialPort.Dispose();
                    this.Close();
                }
                else
                {
                    this.Close();
                }
            }
            else
            {
                this.Close();
            }

            System.Environment.Exit(0);
        }

        /// <summary>
        /// Menu clicks bubble up to this handler, which identifies the item by its Name.
        /// </summary>
        private void Main_MenuBar_Click(object sender, RoutedEventArgs e)
        {
            string refName = (e.Source as MenuItem).Name;
            switch (refName)
            {
                case "HelpItem1":
                    AboutDialog.Visibility = Visibility.Visible;
                    GrayLayout.Visibility = Visibility.Visible;
                    break;

                case "HelpItem2":
                    Process.Start("https://www.vendor.example");
                    break;
                default:
                    break;
            }
            return;
        }

        #region Notify UDisk to take out from system.
        /// <summary>
        /// Handles device-change messages. An arrival refreshes the port list. A removal while no
        /// port exists or the port is closed marks the device disconnected and disables the unit,
        /// channel and download controls, then refreshes the list. handled stays false, so default
        /// processing continues.
        /// </summary>
        private IntPtr DeviceChanged(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            //change this message from windows OS to know if device have been insert 
            if (msg == WM_DEVICECHANGE)
            {
                switch (wParam.ToInt32())
                {
                    case DBT_CONFIGCHANGED:
                        break;
                    case DBT_DEVICEARRIVAL:
                        ports = SerialPort.GetPortNames();
                        ShowComportMenu();
                        break;
                    case DBT_DEVICEREMOVECOMPLETE:
                        // With no port yet, the display returns to disconnected without a message.
                        if (_serialPort == null)
                        {
                            if (ConnConfirmContainer.Visibility == Visibility.Visible)
                            {
                                DisconnContainer.Visibility = Visibility.Visible;
                            }
                            ConnConfirmContainer.Visibility = Visibility.Hidden;
                            CH_Menu_Item.IsEnabled = false;
                            WindSpeed_Menu_Item.IsEnabled = false;
                            AirPressure_Menu_Item.IsEnabled = false;
                            AirTemp_Menu_Item.IsEnabled = false;
                            Download_BT.IsEnabled = false;
                        }
                        else if (_serialPort != null && !_serialPort.IsOpen)
                        {
                            if (ConnConfirmContainer.Visibility == Visibility.Visible)
                            {
                                DisconnContainer.Visibility = Visibility.Visible;
                            }
                            // FWUpd stops ProcessData from acting on frames and keeps the resend
                            // timer idle, and the disconnect message is shown.
                            mUartFunc = UartFunc.FWUpd;
                            ConnConfirmContainer.Visibility = Visibility.Hidden;
                            CH_Menu_Item.IsEnabled = false;
                            WindSpeed_Menu_Item.IsEnabled = false;
                            AirPressure_Menu_Item.IsEnabled = false;
                            AirTemp_Menu_Item.IsEnabled = false;
                            Download_BT.IsEnabled = false;
                            ShowErrDialog(FindResource("SerialPortDisconnect").ToString());
                        }
                        ports = SerialPort.GetPortNames();
                        ShowComportMenu();
                        break;
                    case DBT_USERDEFINED:
                        break;
                    default:
                        break;
                }
            }
            return IntPtr.Zero;
        }
        #endregion

        /// <summary>
        /// Win32 volume query declaration; the string builders receive the volume and file-system
        /// names.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true, BestFitMapping = false)]
        private static extern long GetVolumeInformation(
             string PathName,
             System.Text.StringBuilder VolumeNameBuffer,
             UInt32 VolumeNameSize,
             ref UInt32 VolumeSerialNumber,
             ref UInt32 MaximumComponentLength,
             ref UInt32 FileSystemFlags,
             System.Text.StringBuilder FileSystemNameBuffer,
             UInt32 FileSystemNameSize);

        private enum UPD_Stat
        {
            RUN,
            Stop
        }

        /// <summary>
        /// None discards serial input, FWUpd frames input but acts on nothing, and DataDL runs the
        /// download exchange.
        /// </summary>
        private enum UartFunc
        {
            None,
            FWUpd,
            DataDL
        }

        /// <summary>
        /// Sends a fixed 64-byte frame on an open port and switches to FWUpd, in which replies are
        /// framed but not acted on. CheckSum is set to the sum of the frame's nonzero bytes, 0xA4 +
        /// 1 + 1 = 0xA6.
        /// </summary>
        private void UpdateBT_Click(object sender, RoutedEventArgs e)
        {
            if (_serialPort != null && _serialPort.IsOpen)
            {
                mUartFunc = UartFunc.FWUpd;
                DL_Progress.Value = 0; //第二次更新時進度歸0.
                byte[] Buffer1 = new byte[64];
                Buffer1[0] = 0xA4;
                Buffer1[4] = 0x01;
                Buffer1[8] = 0x01;
                CheckSum = 0xA6;
                _serialPort.Write(Buffer1, 0, 64);
                TmpSendData = Buffer1;

                NoResCnt = 0;
            }
            else
            {
                ShowErrDialog(FindResource("SerialPortDisconnect").ToString());
                DL_Progress.Value = 0; //第二次更新時進度歸0.
            }
        }
    }
}
