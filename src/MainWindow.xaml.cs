/*
 * Sends a binary firmware image to a microcontroller over a serial port in 268-byte frames, with
 * the device's replies driving each step. The window builds a menu of COM ports, which is rebuilt
 * when Windows reports device-node changes. It opens the chosen port at 115200 baud, 8 data bits,
 * no parity and one stop bit, loads the whole file into memory and counts its 256-byte chunks.
 * UpdateBT_Click sends a start frame. From then on, each valid reply that reaches OnDataReceived
 * selects the next frame: Step1CMD sends chunk 0, MiddleCmd sends the later chunks and then an end
 * frame, and ReSendFunc repeats the last frame up to three times after a bad reply. Frame,
 * checksum and counter fields are shared between the UI thread and the serial receive thread, so
 * UI changes from the receive side go through the Dispatcher.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MCU_Firmware_Update
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static, so every MainWindow instance shares the one port; ComPortMenu_Onclick disposes
        /// and replaces it on each selection.
        /// </summary>
        private static SerialPort _serialPort;

        /// <summary>
        /// Declares the kernel32 GetVolumeInformation call, which fills a volume's label, serial
        /// number, maximum component length, flags and file-system name for a root path.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError =true, BestFitMapping =false)]
        private static extern long GetVolumeInformation(
            string PathName,
            StringBuilder VolumeNameBuffer,
            UInt32 VolumeNameSize,
            ref UInt32 VolumeSerialNumber,
            ref UInt32 MaximumComponentLength,
            ref UInt32 FileSystemFlags,
            StringBuilder FileSystemNameBuffer,
            UInt32 FileSystemNameSize
            );

        /// <summary>
        /// These are the Windows WM_DEVICECHANGE message and its DBT_ event codes. Only
        /// DBT_DEVNODES_CHANGED is acted on in DeviceChanged.
        /// </summary>
        public const int WM_DEVICECHANGE = 0x219; // 裝置改變
        public const int DBT_DEVICEARRIVAL = 0x8000; // 裝置到達事件。
        public const int DBT_CONFIGCHANGECANCELED = 0x0019; // 要求更改組態的請求已被取消
        public const int DBT_CONFIGCHANGED = 0x0018; // 目前組態已更改
        public const int DBT_CUSTOMEVENT = 0x8006; // 自訂事件
        public const int DBT_DEVICEQUERYREMOVE = 0x8001;                // 要求移除裝置或媒體
        public const int DBT_DEVICEQUERYREMOVEFAILED = 0x8002;        // 要求移除裝置或媒體 
        public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;        // 裝置或媒體已經移除。
        public const int DBT_DEVICEREMOVEPENDING = 0x8003;        // 裝置或媒體即將被移除，但尚未移除。
        public const int DBT_DEVICETYPESPECIFIC = 0x8005;        // 裝置類型特定事件。
        public const int DBT_DEVNODES_CHANGED = 0x0007;        // 已新增或移除裝置。
        public const int DBT_QUERYCHANGECONFIG = 0x0017;        // 允許變更目前的組態（或裝置集合）。
        public const int DBT_USERDEFINED = 0xFFFF;        // 特定使用者定義的事件。

        /// <summary>
        /// Win32 access-right, share-mode and device I/O control constants kept beside the
        /// device-change codes.
        /// </summary>
        public const uint GENERIC_READ = 0x80000000;
        public const int GENERIC_WRITE = 0x40000000;

        public const int FILE_SHARE_READ = 0x00000001;
        public const int FILE_SHARE_WRITE = 0x00000002;

        public const int IOCTL_STORAGE_EJECT_MEDIA = 0x2D4808;

        /// <summary>
        /// Counts consecutive resends of TmpSendData, from 0 to 3; it is cleared when MiddleCmd
        /// accepts a step or when ReSendFunc gives up.
        /// </summary>
        private byte ReCount = 0;
        /// <summary>
        /// Scratch sum used for both outgoing and incoming frames; as a byte it wraps modulo 256,
        /// so bytes summing to 0x1A3 give 0xA3.
        /// </summary>
        private byte CheckSum = 0x00;
        private int ReadLength = 0;
        /// <summary>
        /// Takes SafeFileName from the file dialog, which is the file name without its folder.
        /// </summary>
        private static string BINFileName = "";

        /// <summary>
        /// Gates OnDataReceived: while Stop, any input is discarded unread.
        /// </summary>
        private UPD_Stat mUPD_Stat = UPD_Stat.Stop;

        /// <summary>
        /// Whole firmware image held in memory; chunk n is bytes 256*n through 256*n+255.
        /// </summary>
        private byte[] McuBinFile = new byte[0];
        /// <summary>
        /// Number of 256-byte chunks, rounded up, set when a file is loaded.
        /// </summary>
        private static int TotalStep = 0;
        enum UPD_Stat { RUN, Stop }

        public string[] ports = SerialPort.GetPortNames(); //取得可用的COM Port
        /// <summary>
        /// Last frame written, 268 bytes: [0] '#', [1] 0x01, [2] 0x0C, [3..4] command pair ('A''1'
        /// start, 'B''2' data, 'C''3' end), [5..8] big-endian step number, [9..264] 256 data bytes,
        /// [265] byte sum of [0..264], [266..267] CR LF. ReSendFunc repeats it, and MiddleCmd reads
        /// its step field to match replies.
        /// </summary>
        byte[] TmpSendData = new byte[268]; 
        /// <summary>
        /// Copy of the last reply that passed the length, header and trailer checks.
        /// </summary>
        byte[] buffer = new byte[268];
        byte[] Tempbuffer = new byte[268];
        //物件宣告
        public MainWindow()
        {
            InitializeComponent();                        
        }
        /***************************************************************************
        *  函數名稱：DeviceChanged
        *  功能描述：裝置變更事件
        *  輸入參數：無
        *  返回值  : 無
        ***************************************************************************/
        private IntPtr DeviceChanged(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Runs as a hook for every message to this window, so the port list is read again for
            // each message, not only on device changes.
            ports = SerialPort.GetPortNames();
            if (msg == WM_DEVICECHANGE)
            {
                switch (wParam.ToInt32())
                {
                    // A device node was added or removed, so the port menu is rebuilt. This also
                    // resets the buttons and clears the file path.
                    case DBT_DEVNODES_CHANGED:
                        ShowComportMenu();
                        break;
                    case DBT_DEVICEARRIVAL:
                        break;
                    case DBT_DEVICEREMOVECOMPLETE:
                        break;
                    default:
                        break;
                }
            }
            // Returning zero without setting handled leaves the message to WPF's normal
            // processing.
            return IntPtr.Zero;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The window's HWND source exists once it has loaded, so the device-change hook is
            // attached here rather than in the constructor.
            var source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null)
            {
                source.AddHook(DeviceChanged);
            }
            Progress.Value = 0;
            ShowComportMenu();
        }
        private void ShowComportMenu()
        {          //初始化
            // Each rebuild disables all three buttons and clears the chosen file, so the user must
            // pick a port, check it and load a file again; the port in _serialPort is left as it
            // is.
            CheckBT.IsEnabled = false;
            UpdateBT.IsEnabled = false;
            LoadFileBT.IsEnabled = false;
            FilePathTB.Clear();
            SerialPortMenu.Items.Clear();
            // Cleared here; ComPortMenu_Onclick stores the opened port's lower-case name in it.
            SerialPortMenu.Tag = "";
            //先建立一個Menu Item並加到menu
            MenuItem serialPortItem = new MenuItem();
            serialPortItem.BorderBrush = Brushes.Black;
            serialPortItem.Width = 98;
            serialPortItem.Height = 25;
            serialPortItem.Header = "";
            serialPortItem.Name = "SerialPortItem";
            serialPortItem.Icon = new Image { Source = new BitmapImage(new Uri(
                "/" + typeof(MainWindow).Assembly.GetName().Name + ";component/draw/DownIcon.png",
                 UriKind.Relative)) };
            //Remove duplicate
            List<string> NewPorts = new List<string>();
            // Keeps the first occurrence of each name in its original order.
            foreach(string com  in ports)
            {
                if(!NewPorts.Contains(com))
                {
                    NewPorts.Add(com);
                }
            }
            ports = NewPorts.ToArray();

            foreach (string com in ports)
            {
                Console.WriteLine(com);
                // A name that does not start with "com" is skipped. Names after it are still shown.
                if (!com.ToLower().StartsWith("com"))
                    continue;
                MenuItem menuitem = new MenuItem();
                menuitem.Width = 120;
                menuitem.Click += ComPortMenu_Onclick;
                menuitem.Header = com;
                serialPortItem.Items.Add(menuitem);
            }
            // The menu holds a single top item whose submenu lists the ports; ComPortMenu_Onclick
            // reads it back with GetItemAt(0).
            SerialPortMenu.Items.Add(serialPortItem);
        }
        /***************************************************************************
        *  函數名稱：ComPortMenu_Onclick
        *  功能描述：選擇並開啟RS-232埠口
        *  輸入參數：無
        *  返回值  : 無
        ***************************************************************************/
        private void ComPortMenu_Onclick(object sender, RoutedEventArgs e)
        {
            MenuItem item = (MenuItem)sender;
            // The top item's header is set to show the selected port name.
            MenuItem serialPortItem = (MenuItem)SerialPortMenu.Items.GetItemAt(0);
            serialPortItem.Header = item.Header;
            if (_serialPort != null)
            {
                // The previously selected port is released before a new one is made for the new
                // name.
                _serialPort.Dispose();
            }
            _serialPort = new SerialPort(item.Header.ToString());
            if (_serialPort.PortName.ToLower().StartsWith("com"))
            {
                // Fixed settings of 115200 baud, no parity, 8 data bits and one stop bit; the
                // console helpers below play no part in this path.
                _serialPort.BaudRate = 115200;
                _serialPort.Parity = Parity.None;
                _serialPort.DataBits = 8;
                _serialPort.StopBits = StopBits.One;
                // The handler is attached to each new instance, because the disposed one took its
                // subscription with it.
                _serialPort.DataReceived += new SerialDataReceivedEventHandler(OnDataReceived);
                try
                {
                    _serialPort.Open();
                }
                catch(Exception error) when (error is IOException || error is UnauthorizedAccessException)
                {
                    Console.WriteLine(error.Message);
                    _serialPort.Dispose();
                    CheckBT.IsEnabled = false;
                    return;
                }
                
                SerialPortMenu.Tag = _serialPort.PortName.ToLower();
                CheckBT.IsEnabled = true;
                // Update is enabled here only if a file was already chosen; otherwise
                // LoadFileBT_Click enables it later.
                if (FilePathTB.Text != "")
                {
                    UpdateBT.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Handles one 268-byte reply, checks it, and selects the next frame to send. The order is
        /// Step0, Step1, the middle steps, then the end step.
        /// </summary>
        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            //Step0 -> Step1-> MiddleStep -> EndStep          
            SerialPort sp = sender as SerialPort;            
            if(mUPD_Stat == UPD_Stat.Stop)
            {
                // While no update is running, incoming bytes are thrown away so they cannot be
                // read as a reply later.
                sp.DiscardInBuffer();
                return;
            }           
            // Waits 100 ms so a whole frame can arrive before reading; at most 268 bytes are
            // taken.
            Thread.Sleep(100);                        
            ReadLength = sp.Read(Tempbuffer, 0, Math.Min(sp.BytesToRead, 268));
            // If fewer than 268 bytes were read, the method returns without sending anything. The
            // bytes read this time are not kept, since the next read starts again at
            // Tempbuffer[0].
            if (ReadLength != 268)
                return;
            if (ReadLength == 268) 
            {                
                // The frame must end in CR LF. Otherwise pending input is flushed and the scratch
                // buffer cleared so the next event starts on a fresh frame.
                if (Tempbuffer[266] != 13 || Tempbuffer[267] != 10)
                {                    
                    ReadLength = 0;                    
                    sp.DiscardInBuffer();
                    Array.Clear(Tempbuffer, 0, 268);
                    return;
                }
            }

            // Replies start with 0x3E, not the '#' the host sends; anything else is dropped the
            // same way.
            if ((Tempbuffer[0] != 0x3E))
            {                
                ReadLength = 0;
                sp.DiscardInBuffer();
                Array.Clear(Tempbuffer, 0, 268);
                return;
            }
            if ((Tempbuffer[ReadLength - 2] != 13) && (Tempbuffer[ReadLength - 1] != 10))
            {
                ReadLength = 0;
                sp.DiscardInBuffer();
                Array.Clear(Tempbuffer, 0, 268);
                return;
            }
            if ((ReadLength == 268) && (Tempbuffer[0] == 0x3E) && (Tempbuffer[ReadLength - 2] != 13) && (Tempbuffer[ReadLength - 1] != 10))
            {
                ReadLength = 0;
                sp.DiscardInBuffer();
                Array.Clear(Tempbuffer, 0, 268);
                return;
            }
            buffer = new byte[ReadLength];
            for (int i = 0; i < ReadLength; i++)//寫入讀取到的資料到buffer
            {
                buffer[i] = Tempbuffer[i];
            }
            ReadLength = 0;
            string str = "";

            for (int i = 0; i < buffer.Length; i++)
            {
                str = str + string.Format("{0:X2}", buffer[i]) + ",";
            }
            Console.WriteLine("Read:" + str);
            // The reply's checksum covers bytes [0..264] (buffer.Length - 3 = 265 bytes) and is
            // compared with buffer[265] below.
            CheckSum = 0;
            for (int i = 0; i < buffer.Length - 3; i++)
            {
                CheckSum += buffer[i];
            }
            for (int i = 0; i < TmpSendData.Length - 3; i++)
            {
                if (TmpSendData[i] != buffer[i] && buffer[0] != 0x3E)
                {
                    buffer[0] = 0x00;
                    i = TmpSendData.Length;
                }
            }
            if (buffer.Length == 268)
            {
                // The command pair of the reply selects the next step: 'A''1' leads to Step1CMD,
                // 'B''2' to MiddleCmd, and 'C''3' finishes. Each case also needs a matching
                // checksum.
                if (buffer[0] == 0x3E && buffer[1] == 0x01 && buffer[2] == 0x0C && buffer[3] == 0x41
                && buffer[4] == 0x31 && buffer[265] == CheckSum)
                {
                    Step1CMD();
                    return;
                }
                else if (buffer[0] == 0x3E && buffer[1] == 0x01 && buffer[2] == 0x0C && buffer[3] == 0x42
                && buffer[4] == 0x32 && buffer[265] == CheckSum)
                {
                    MiddleCmd();
                    return;
                }
                else if ((buffer[0] == 0x3E) && (buffer[1] == 0x01) && (buffer[2] == 0x0C) && (buffer[3] == 0x43)
                && ((buffer[4] == 0x33)) && (buffer[265] == CheckSum))
                {
                    // The state is set to Stop before the message so that any further input is
                    // discarded.
                    mUPD_Stat = UPD_Stat.Stop;
                    // SerialPort raises DataReceived on a secondary thread, so UI work is
                    // marshalled with Invoke. This thread waits until the message box is closed.
                    this.Dispatcher.Invoke(() =>
                    {
                        // 執行緒安全的進行 UI 操作
                        if (MessageBox.Show("Finish", "Update", MessageBoxButton.OK, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                        {                            
                            Progress.Value = 0;
                        }
                    });
                    return;
                }
                else
                {
                    // A wrong checksum or an unknown command pair makes ReSendFunc repeat the last
                    // frame.
                    ReSendFunc();
                    return;
                }
            }else
            {
                ReSendFunc();
            }
        }
        /// <summary>
        /// Answers the device's acknowledgment of the start frame by building and writing chunk 0
        /// as a 'B''2' frame with step 0.
        /// </summary>
        void Step1CMD()
        {
            //更新相關資料
            TmpSendData = new byte[268];
            TmpSendData[0] = (byte)'#';
            TmpSendData[1] = 0x01;
            TmpSendData[2] = 0x0C;
            TmpSendData[3] = (byte)'B';
            TmpSendData[4] = (byte)'2';
            TmpSendData[5] = 0x00; //Step$
            TmpSendData[6] = 0x00;
            TmpSendData[7] = 0x00;
            TmpSendData[8] = 0x00;
            // Frame 0 copies the first 256 bytes of the file. A shorter file is padded with 0xFF,
            // as the last data frame is in MiddleCmd.
            for (int kk = 0; kk < 256; kk++)
            {                
                    TmpSendData[kk + 9] = (kk < McuBinFile.Length) ? McuBinFile[kk] : (byte)0xFF;
            }
            // Sums bytes [0..264] into [265], then adds the CR LF trailer.
            CheckSum = 0;
            for (int i = 0; i < 265; i++)
            {
                CheckSum += TmpSendData[i];
            }
            TmpSendData[265] = CheckSum;
            TmpSendData[266] = 0x0D;
            TmpSendData[267] = 0x0A;
            string str = "";
            for (int i = 0; i < TmpSendData.Length; i++)
            {
                str = str + string.Format("{0:X2}", TmpSendData[i]) + ",";
            }
            Console.WriteLine("WriteSec:" + str);
            Thread.Sleep(10);
            // The frame is already stored in TmpSendData, so a resend repeats this exact chunk.
            _serialPort.Write(TmpSendData, 0, TmpSendData.Length);
        }
        //中間命令
        void MiddleCmd()
        {            
            // Big-endian step echoed by the device; for example, bytes 00 00 01 02 give 258.
            Int32 Step = (buffer[5] << 24) | (buffer[6] << 16) | (buffer[7] << 8) | buffer[8];
            Int32 SentStep = (TmpSendData[5] << 24) | (TmpSendData[6] << 16) | (TmpSendData[7] << 8) | TmpSendData[8];

            // The reply must acknowledge the step just sent. A mismatch goes to ReSendFunc and
            // counts against its three resends.
            if(SentStep == Step)
            {
                // An accepted step clears the resend count, so the limit applies to consecutive
                // failures only.
                ReCount = 0;
                // Step now indexes the next chunk; for example, after chunk 1 of a 3-chunk file is
                // acknowledged, Step is 2 and progress is 2/3*100, about 66.7.
                Step = Step + 1;
                Console.WriteLine("Step:" + Step);               
                //更新相關資料
                this.Dispatcher.Invoke(() =>
                {
                    // 執行緒安全的進行 UI 操作
                    Progress.Value = ((float)Step / TotalStep) * 100;
                });
                // Every chunk has been acknowledged, so an end frame 'C''3' with step 0 and an
                // all-0xFF payload is sent. The device's 'C''3' reply completes the update.
                if ((TotalStep - Step) == 0)
                {                  
                    //最後數據
                    byte[] data1 = new byte[268];
                    data1[0] = (byte)'#';
                    data1[1] = 0x01;
                    data1[2] = 0x0C;
                    data1[3] = (byte)'C';
                    data1[4] = (byte)'3';
                    data1[5] = 0x00; //Step$
                    data1[6] = 0x00;
                    data1[7] = 0x00;
                    data1[8] = 0x00;

                    for (int j = 9; j < 265; j++)
                    {
                        data1[j] = 0xFF;
                    }                   
                    CheckSum = 0x00;
                    for (int j = 0; j < data1.Length - 3; j++)
                    {
                        CheckSum += data1[j];
                    }
                   
                    data1[265] = CheckSum;//BCC                    
                    data1[266] = 0x0D;
                    data1[267] = 0x0A;
                    string str2 = "";
                    for (int j = 0; j < data1.Length; j++)
                    {
                        str2 = str2 + string.Format("{0:X2}", data1[j]) + ",";
                    }
                    Console.WriteLine("WriteEnd:" + str2);                    
                    // The end frame is stored so a resend repeats it.
                    TmpSendData = data1;
                    Thread.Sleep(10);
                    _serialPort.Write(data1, 0, data1.Length);                   
                }
                else
                {               
                    byte[] data1 = new byte[268];
                    data1[0] = (byte)'#';
                    data1[1] = 0x01;
                    data1[2] = 0x0C;
                    data1[3] = (byte)'B';
                    data1[4] = (byte)'2';
                    data1[5] = 0x00; //Step$
                    data1[6] = 0x00;
                    data1[7] = 0x00;
                    data1[8] = 0x00;

                    int len = 256;
                    // Last chunk: its length is the file length modulo 256, with 0 meaning a full
                    // 256. For a 600-byte file (TotalStep 3), Step 2 copies bytes 512..599 (88
                    // bytes) and pads 168 bytes with 0xFF; a 512-byte file gives remainder 0, so
                    // len is 256.
                    if ((TotalStep - Step) == 1)
                    {
                        len = ((McuBinFile.Length % 256));
                        if (len == 0)
                            len = 256;

                        for (int i = 0; i < len; i++)
                        {
                            data1[9 + i] = McuBinFile[i + 256 * Step];
                        }
                        for (int i = 0; i < (256 - len); i++)
                        {
                           data1[9 + len + i] = 0xFF;
                        }
                    }
                    else if ((TotalStep - Step) != 1)
                    {                      
                        // A full chunk from offset 256*Step, since len is 256 here.
                        for(int i=0;i< len; i++)
                        {
                            data1[9 + i] = McuBinFile[i + len * Step];
                        }
                    }
                    
                    // The step is written big-endian after the payload and before the checksum, so
                    // the checksum covers it.
                    data1[5] = (byte)((Step & 0xff000000) >> 24);
                    data1[6] = (byte)((Step & 0x00ff0000) >> 16);
                    data1[7] = (byte)((Step & 0x0000ff00) >> 8);
                    data1[8] = (byte)(Step & 0x000000ff);
                   
                    // TmpSendData refers to the same array as data1, so the checksum and trailer
                    // written next go into the stored frame.
                    TmpSendData = data1;
                    CheckSum = 0x00;
                    for (int j = 0; j < TmpSendData.Length - 3; j++)
                    {
                        CheckSum += TmpSendData[j];
                    }
                   
                    data1[265] = CheckSum;
                    data1[266] = 0x0D;
                    data1[267] = 0x0A;
                    string str2 = "";
                    for (int j = 0; j < data1.Length; j++)
                    {
                        str2 = str2 + string.Format("{0:X2}", data1[j]) + ",";
                    }
                    Console.WriteLine("WriteMid:" + str2);
                    Thread.Sleep(10);
                    _serialPort.Write(TmpSendData, 0, TmpSendData.Length);                   
                }
            }else
            {
                ReSendFunc();
            }
        }
        /// <summary>
        /// Writes TmpSendData again after refreshing its checksum and CR LF. After three resends in
        /// a row, the next call clears the counter, shows an error and resets progress instead of
        /// writing.
        /// </summary>
        void ReSendFunc()
        {         
                if (ReCount < 3)
                {
                    CheckSum = 0x00;
                    for (int j = 0; j < TmpSendData.Length - 3; j++)
                    {
                        CheckSum += TmpSendData[j];
                    }
                    TmpSendData[265] = CheckSum;
                    TmpSendData[266] = 0x0D;
                    TmpSendData[267] = 0x0A;
                    _serialPort.Write(TmpSendData, 0, TmpSendData.Length);
                    ReCount++;
                    return;                    
                }
                else
                {                   
                    ReCount = 0;
                    this.Dispatcher.Invoke(() =>
                    {                        
                        MessageBox.Show("Unknown failed, please make sure Mcu is normal and restart!", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        Progress.Value = 0;
                    });                            
                }                
        }

        private void ComCheckBT_Click(object sender, RoutedEventArgs e)
        {            
            // Only the port name's prefix is tested, not whether the port is open. The light turns
            // on and file loading is enabled.
            if(_serialPort.PortName.ToLower().StartsWith("com"))
            {               
                // Relative application resource URI for the lit indicator image.
                Light.Source = new BitmapImage(new Uri("/draw/on-light.png", UriKind.Relative));
                LoadFileBT.IsEnabled = true;
            }           
        }

        private void LoadFileBT_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            bool? result = openFileDialog.ShowDialog();
            if (result == true)
            { // Handle the selected file path
                FilePathTB.Text = openFileDialog.FileName;
                BINFileName = openFileDialog.SafeFileName;
                if (SerialPortMenu != null)
                {
                    UpdateBT.IsEnabled = true;
                }
                try
                {
                    // Reads the whole file; FileStream.Read may return fewer bytes than asked, so
                    // the loop continues until the array is full or the stream ends.
                    using (FileStream fs = new FileStream(openFileDialog.FileName, FileMode.Open, FileAccess.Read))
                    {
                        byte[] data = new byte[fs.Length];
                        int left = (int)fs.Length;
                        int offset = 0;
                        while (left > 0)
                        {
                            int res = fs.Read(data, offset, left);
                            if (res == 0) break;
                            offset += res;
                            left -= res;
                        }
                        McuBinFile = data;
                        data = null;
                        // Chunk count rounded up: 600 bytes give 2 + 1 = 3 and 512 bytes give 2.
                        // An empty file gives 0.
                        TotalStep = (McuBinFile.Length / 256) + (((McuBinFile.Length % 256) > 0) ? 1 : 0);
                    }
                }
                catch (FileNotFoundException ex)
                {
                    Console.WriteLine(ex.Message);                    
                }
            }
        }

        private void UpdateBT_Click(object sender, RoutedEventArgs e)
        {
            if (_serialPort.IsOpen)
            {
                // The state is set to RUN before writing so that OnDataReceived handles the
                // device's reply instead of discarding it.
                mUPD_Stat = UPD_Stat.RUN;
                Progress.Value = 0;
                //傳送更新資訊
                TmpSendData = new byte[268];
                TmpSendData[0] = (byte)'#';
                TmpSendData[1] = 0x01;
                TmpSendData[2] = 0x0C;
                TmpSendData[3] = (byte)'A';
                TmpSendData[4] = (byte)'1';
                TmpSendData[5] = 0x00; //Step$
                TmpSendData[6] = 0x00;
                TmpSendData[7] = 0x00;
                TmpSendData[8] = 0x00;

                // The start frame carries no data; its payload is all 0xFF and its step is 0.
                for (int k = 9; k < 265; k++)            
                    TmpSendData[k] = 0xFF;
                CheckSum = 0x00;
                for (int i = 0; i < 265; i++)
                {
                    CheckSum += TmpSendData[i];
                }
                TmpSendData[265] = CheckSum;
                TmpSendData[266] = 0x0D;
                TmpSendData[267] = 0x0A;
                string str = "";
                for (int i=0;i< TmpSendData.Length; i++)
                {
                    str = str + string.Format("{0:X2}", TmpSendData[i]) + ",";
                }
                Console.WriteLine("WriteStart:" + str);
                _serialPort.Write(TmpSendData, 0, TmpSendData.Length);                
            }
            else
            {
                if (MessageBox.Show("Serial Port is close, please make sure Serial Port connected!", "Error", MessageBoxButton.OK, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                {
                
                    Progress.Value = 0;
                }
            }            
        }
        /// <summary>
        /// 設定傳輸相關設定
        /// </summary>
        /// <param name="defaultPortName">Comport Name</param>
        /// <returns>Comport name</returns>
        public static string SetPortName(string defaultPortName)
        {
            // Console prompt helpers: each prints the choices, reads a line and falls back to the
            // given default when the line is empty.
            Console.WriteLine("Available Ports:");
            foreach (string s in SerialPort.GetPortNames())
            {
                Console.WriteLine("   {0}", s);
            }

            Console.Write("Enter COM port value (Default: {0}): ", defaultPortName);
            string portName = Console.ReadLine();
            // Input that is empty or does not start with "com" (in any case) is replaced by the
            // default.
            if (portName == "" || !(portName.ToLower()).StartsWith("com"))
            {
                portName = defaultPortName;
            }
            return portName;
        }
        /// <summary>
        /// 設置波特率
        /// </summary>
        /// <param name="defaultPortBaudRate">波特率</param>
        /// <returns>波特率</returns>
        public static int SetPortBaudRate(int defaultPortBaudRate)
        {
            Console.Write("Baud Rate(default:{0}): ", defaultPortBaudRate);
            string baudRate = Console.ReadLine();

            if (baudRate == "")
            {
                baudRate = defaultPortBaudRate.ToString();
            }

            // int.Parse throws FormatException when the input is not a number.
            return int.Parse(baudRate);
        }
        /// <summary>
        /// 設置奇偶位
        /// </summary>
        /// <param name="defaultPortParity">奇偶位</param>
        /// <returns>奇偶位</returns>
        public static Parity SetPortParity(Parity defaultPortParity)
        {
            Console.WriteLine("Available Parity options:");
            foreach (string s in Enum.GetNames(typeof(Parity)))
            {
                Console.WriteLine("   {0}", s);
            }

            Console.Write("Enter Parity value (Default: {0}):", defaultPortParity.ToString(), true);
            string parity = Console.ReadLine();

            if (parity == "")
            {
                parity = defaultPortParity.ToString();
            }

            // Enum.Parse with ignoreCase, so "odd" matches Parity.Odd; an unknown name throws
            // ArgumentException.
            return (Parity)Enum.Parse(typeof(Parity), parity, true);
        }
        /// <summary>
        /// 設置資料位
        /// </summary>
        /// <param name="defaultPortDataBits">資料位</param>
        /// <returns>資料位</returns>
        public static int SetPortDataBits(int defaultPortDataBits)
        {
            Console.Write("Enter DataBits value (Default: {0}): ", defaultPortDataBits);
            string dataBits = Console.ReadLine();

            if (dataBits == "")
            {
                dataBits = defaultPortDataBits.ToString();
            }

            return int.Parse(dataBits.ToUpperInvariant());
        }
        /// <summary>
        /// 設置停止位
        /// </summary>
        /// <param name="defaultPortStopBits">停止位</param>
        /// <returns>停止位</returns>
        public static StopBits SetPortStopBits(StopBits defaultPortStopBits)
        {
            Console.WriteLine("Available StopBits options:");
            foreach (string s in Enum.GetNames(typeof(StopBits)))
            {
                Console.WriteLine("   {0}", s);
            }

            Console.Write("Enter StopBits value (None is not supported and \n" +
             "raises an ArgumentOutOfRangeException. \n (Default: {0}):", defaultPortStopBits.ToString());
            string stopBits = Console.ReadLine();

            if (stopBits == "")
            {
                stopBits = defaultPortStopBits.ToString();
            }

            // Parsed without regard to case like Parity; the prompt notes that None is rejected
            // when it is applied to a port.
            return (StopBits)Enum.Parse(typeof(StopBits), stopBits, true);
        }
        /// <summary>
        /// 設置流量控制
        /// </summary>
        /// <param name="defaultPortHandshake">流量</param>
        /// <returns>流量</returns>
        public static Handshake SetPortHandshake(Handshake defaultPortHandshake)
        {
            Console.WriteLine("Available Handshake options:");
            foreach (string s in Enum.GetNames(typeof(Handshake)))
            {
                Console.WriteLine("   {0}", s);
            }

            Console.Write("Enter Handshake value (Default: {0}):", defaultPortHandshake.ToString());
            string handshake = Console.ReadLine();

            if (handshake == "")
            {
                handshake = defaultPortHandshake.ToString();
            }

            // Parsed without regard to case; a name outside Handshake's members throws
            // ArgumentException.
            return (Handshake)Enum.Parse(typeof(Handshake), handshake, true);
        }

        
    }
}
