/*
 * Runs a WPF page that talks to a device reporting distance readings over a serial port, either
 * directly or through a USB-to-CAN adapter whose COM name is listed as CAN. Commands are
 * eight-byte frames: 0x55, a command byte, four data bytes, a CRC-8 and 0xAA. Button handlers on
 * the UI thread write these frames, and AsyReceiveData on a background thread reads replies,
 * turning measurement frames into plot points through display and model replies into labels and
 * radio-button states. The two sides share state through fields: serialPort1, ByteLength,
 * dataMode, AutoBZ and PortMode. Opening the port starts the reader, sends a stop frame, starts a
 * two-second timeout and sends the identity query, and a valid model reply stops the timeout.
 * Firmware upload sends a chosen binary with YModem as 1024-byte blocks with a CRC-16, either raw
 * or split into wrapped CAN frames.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO.Ports;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Microsoft.Research.DynamicDataDisplay;
using FirstFloor.ModernUI.Presentation;
using System.Collections.Generic;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Input;
using LinePlot.Pages.ListenPages;
using System.IO;
using System.Management;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Linq;
namespace SatelliteSim.Pages.ListenPages
{
	public partial class Orbit : UserControl
	{
		/// <summary>
		/// Public getter with a protected setter, so only this class or a derived one can assign
		/// it.
		/// </summary>
		public  string Manu
		{
			get;
			protected set;
		}
		/// <summary>
		/// Set by the constructor to the page being built, so each later Orbit replaces the
		/// reference held here.
		/// </summary>
		public static Orbit instance;
		/// <summary>
		/// Static and shared by every handler, the receive thread and the upload methods. The
		/// constructor and detectionSerialPort replace it with a new SerialPort for each listed
		/// name, so after a scan it points at an unopened port for the last name. The open handler
		/// then sets PortName and BaudRate before opening.
		/// </summary>
		public static SerialPort serialPort1 = null;
		/// <summary>
		/// Runs AsyReceiveData with serialPort1 as its argument. It is started when the port opens
		/// and aborted on close, on a failed handshake and before a firmware upgrade.
		/// </summary>
		private Thread threadReceiveSub = null;
		private Thread threadprogressBar = null;
		/// <summary>
		/// First line of Config.ini, shown after the unit label prefix. If the file is empty,
		/// ReadLine gives null and the label shows the prefix alone.
		/// </summary>
		public string unitstatic;
		/// <summary>
		/// X coordinate of the next plotted point. display increments it after each use, and
		/// Button_Click_Clear sets it back to 0.
		/// </summary>
		int time = 0;
		/// <summary>
		/// Reused for every sample. Point is a struct, so each AppendAsync call gets its own copy,
		/// and later changes here don't alter points already queued.
		/// </summary>
		Point point = new Point();
		/// <summary>
		/// Created by start and replaced on every restart, which drops all earlier samples.
		/// Button_Click_1 exports its Y values.
		/// </summary>
		ObservableDataSource<Point> dataSourceLine3;
		/// <summary>
		/// The plotted line for dataSourceLine3. stop removes it from plotter1 before start adds a
		/// fresh one.
		/// </summary>
		LineGraph graphLine3 = new LineGraph();
		double[] filter_buf = new double[9];
		/// <summary>
		/// Read by SET_BPS_Click for its index offset, by reader state 6, and by the YModem senders
		/// to choose between raw and wrapped CAN packets. The open handler sets it from the port
		/// name, and a model reply with code 15 or 16 sets it to 0x01.
		/// </summary>
		public static byte PortMode = ComPortMode.UART;         //当为0时为USB转串口，为1时为USB转CAN
		/// <summary>
		/// COM names found by searchDevicesRegistry; a port whose name is in this list is offered
		/// as CAN instead of COM. The list is only appended to, so repeated scans can add the same
		/// name again. The matching loops tolerate that because they stop at the first hit.
		/// </summary>
		List<string> CANstrData = new List<string>();
		/// <summary>
		/// Shown in comBuadrate for CAN ports. Index + 1 equals the baudrate code, so index 13,
		/// 500Kbps, is code 0x0E.
		/// </summary>
		List<string> COMCANBPSList = new List<string>() { "5Kbps", "10Kbps", "20Kbps", "25Kbps", "40Kbps", "50Kbps", "62.5Kbps", "80Kbps", "100Kbps", "125Kbps", "200Kbps", "250Kbps", "400Kbps", "500Kbps", "800Kbps", "1000Kbps" };
		/// <summary>
		/// Shown in comBuadrate for COM ports. The port opens at the chosen text parsed as an
		/// integer, and index 11 is 115200.
		/// </summary>
		List<string> COMTTLBPSList = new List<string>() { "300", "600", "1200", "2400", "4800", "9600", "14400", "19200", "38400", "56000", "57600", "115200", "230400", "256000", "460800", "921600" };
		/// <summary>
		/// Shown in CAN_BPS for CAN ports, in the same order as COMCANBPSList, so one index means
		/// the same rate in both boxes.
		/// </summary>
		List<string> SetCANBPSList = new List<string>() { "5Kbps", "10Kbps", "20Kbps", "25Kbps", "40Kbps", "50Kbps", "62.5Kbps", "80Kbps", "100Kbps", "125Kbps", "200Kbps", "250Kbps", "400Kbps", "500Kbps", "800Kbps", "1000Kbps" };
		/// <summary>
		/// Shown in CAN_BPS for COM ports. The extra first entry shifts every rate one place, so
		/// index 12 here and index 11 in COMTTLBPSList are both 115200. SET_BPS_Click sends the
		/// index of this list itself as the rate code.
		/// </summary>
		List<string> SetTTLBPSList = new List<string>() { "自适应", "300", "600", "1200", "2400", "4800", "9600", "14400", "19200", "38400", "56000", "57600", "115200", "230400", "256000", "460800", "921600" };
		/// <summary>
		/// Path of the binary picked in GuJianShenJi_Click; both upload methods open this file.
		/// </summary>
		public static string PathText;
		/// <summary>
		/// Starting register values for Crc16Ccitt. Every caller here uses Zeros, which with
		/// polynomial 0x1021 gives the CRC-16 that YModem blocks carry.
		/// </summary>
		public enum InitialCrcValue
		{
			Zeros = 0x0000,
			NonZero1 = 0xffff,
			NonZero2 = 0x1D0F,
		}
		/// <summary>
		/// Table-driven, MSB-first CRC-16 with polynomial 0x1021. The constructor fills a 256-entry
		/// table once; ComputeChecksum then folds in one byte per step. ComputeChecksumBytes
		/// returns the result high byte first, the order the YModem senders write it in. Example:
		/// the single byte 0x01 with a zero start gives 0x1021, returned as {0x10, 0x21}.
		/// </summary>
		public class Crc16Ccitt
		{
			/// <summary>
			/// 4129 is 0x1021.
			/// </summary>
			const ushort poly = 4129;
			ushort[] table = new ushort[256];
			ushort initialValue = 0;
			public Crc16Ccitt(InitialCrcValue initialValue)
			{
				this.initialValue = (ushort)initialValue;
				ushort temp, a;
				// Entry i is the CRC of byte i alone from a zero register. i is placed in the high
				// byte and shifted out bit by bit, XORing the polynomial whenever the top bit of
				// temp XOR a is set. For i = 1 only the last of the eight shifts sees that bit, so
				// table[1] = 0x1021.
				for (int i = 0; i < table.Length; ++i)
				{
					temp = 0;
					a = (ushort)(i << 8);
					for (int j = 0; j < 8; ++j)
					{
						if (((temp ^ a) & 0x8000) != 0)
							temp = (ushort)((temp << 1) ^ poly);
						else
							temp <<= 1;
						a <<= 1;
					}
					table[i] = temp;
				}
			}
			public ushort ComputeChecksum(byte[] bytes)
			{
				ushort crc = this.initialValue;
				for (int i = 0; i < bytes.Length; ++i)
				{
					// The table index is the register's high byte XOR the next input byte. The
					// register shifts left eight bits, and the cast drops everything above bit 15.
					crc = (ushort)((crc << 8) ^ table[((crc >> 8) ^ (0xff & bytes[i]))]);
				}
				return crc;
			}
			public byte[] ComputeChecksumBytes(byte[] bytes)
			{
				ushort crc = ComputeChecksum(bytes);
				// High byte first, low byte second.
				return new byte[] { (byte)(crc >> 8), (byte)(crc & 0xff) };
			}
		}

		/// <summary>
		/// Codes sent in byte 5 of the 0x12 rate command and used to pick the adapter's rate
		/// command. CAN list index + 1 gives these values. AutoBPS 0 is reachable only in UART
		/// mode, where index 0 of SetTTLBPSList is the auto-adapt entry and every other UART index
		/// is sent as the same number.
		/// </summary>
		private enum baudrate
		{
			AutoBPS = 0x00,
			BANDRATE5K = 0x01,
			BANDRATE10K = 0x02,
			BANDRATE20K = 0x03,
			BANDRATE25K = 0x04,
			BANDRATE40K = 0x05,
			BANDRATE50K = 0x06,
			BANDRATE62_5K = 0x07,
			BANDRATE80K = 0x08,
			BANDRATE100K = 0x09,
			BANDRATE125K = 0x0A,
			BANDRATE200K = 0x0B,
			BANDRATE250K = 0x0C,
			BANDRATE400K = 0x0D,
			BANDRATE500K = 0x0E,
			BANDRATE800K = 0x0F,
			BANDRATE1M = 0x10,
		}

		/// <summary>
		/// The order matters. The registry scan fills CANstrData before the port loop relabels
		/// names, and start runs last, so the plot has a data source before any reading arrives.
		/// </summary>
		public Orbit()
		{
			InitializeComponent();
			// The third argument true makes the handler run even when the control has already
			// marked the mouse-down as handled, as combo boxes and text boxes do. These three
			// controls highlight the set group; the next three highlight the select group.
			M1Slider.AddHandler(Orbit.MouseLeftButtonDownEvent, new MouseButtonEventHandler(M1Slider_ButtonDown), true);
			IDSlider.AddHandler(Orbit.MouseLeftButtonDownEvent, new MouseButtonEventHandler(M1Slider_ButtonDown), true);
			CAN_BPS.AddHandler(Orbit.MouseLeftButtonDownEvent, new MouseButtonEventHandler(M1Slider_ButtonDown), true);
			comNumber.AddHandler(Orbit.MouseLeftButtonDownEvent, new MouseButtonEventHandler(comNumber_ButtonDown), true);
			comBuadrate.AddHandler(Orbit.MouseLeftButtonDownEvent, new MouseButtonEventHandler(comNumber_ButtonDown), true);
			CAN_ComID.AddHandler(Orbit.MouseLeftButtonDownEvent, new MouseButtonEventHandler(comNumber_ButtonDown), true);
			instance = this;
			// One-shot connect timeout. The open handler starts it, and timer_Tick reports no
			// connection and stops it, unless a valid model reply stops it first.
			dtimer.Interval = TimeSpan.FromSeconds(2);
			dtimer.Tick += new EventHandler(timer_Tick);
			searchDevicesRegistry();
			serialPort1 = new SerialPort();
			// Each name gets a fresh SerialPort. A name found in CANstrData is listed with COM
			// replaced by CAN, so COM7 appears as CAN7; the open handler reverses that swap.
			string[] str = SerialPort.GetPortNames();
			string y = "";
			foreach (string s in str)
			{
				try
				{
					serialPort1 = new SerialPort(s);
					y = "";
					for (int i = 0; i < CANstrData.Count; i++)
					{
						if (s == CANstrData[i])
						{
							y = s.Replace("COM", "CAN");
							comNumber.Items.Add(y);
							break;
						}
					}
					if (y == "")
					{
						comNumber.Items.Add(s);
					}
				}
				catch (Exception)
				{
					continue;
				}

			}
			// OpenOrCreate turns a missing Config.ini into an empty file in the working directory
			// instead of an error.
			FileStream Configfs = new FileStream("Config.ini", FileMode.OpenOrCreate);
			StreamReader Configsr = new StreamReader(Configfs);
			unitstatic = Configsr.ReadLine();
			Unit.Content = "单位：" + unitstatic;
			Configsr.Close();
			Configfs.Close();
			// Picks the rate lists by whether the port text starts with CAN, and
			// COM_CANbpsDownClosed repeats the same choice when the port box closes. The defaults
			// are 500Kbps for CAN and 115200 for COM.
			if (comNumber.Text.IndexOf("CAN") == 0)                                      //映射的是CAN口
			{
				comBuadrate.ItemsSource = COMCANBPSList;
				comBuadrate.SelectedIndex = 13;
				CAN_BPS.ItemsSource = SetCANBPSList;
				CAN_BPS.SelectedIndex = 13;
			}
			else                                                                       //COM口
			{
				comBuadrate.ItemsSource = COMTTLBPSList;
				comBuadrate.SelectedIndex = 11;
				CAN_BPS.ItemsSource = SetTTLBPSList;
				CAN_BPS.SelectedIndex = 12;
			}
			start();
		}
		/// <summary>
		/// Queries WMI for every Plug and Play device and collects the COM names of those whose
		/// DeviceID carries a fixed marker string after its first character. The result feeds
		/// CANstrData, which the constructor and detectionSerialPort use to relabel ports.
		/// </summary>
		private void searchDevicesRegistry()
		{
			ManagementObjectCollection.ManagementObjectEnumerator ObjectEnum = null;
			string strData = "";
			ManagementObjectSearcher comObjSearch = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM WIN32_PnPEntity");
			try
			{
				ObjectEnum = comObjSearch.Get().GetEnumerator();
				while (ObjectEnum.MoveNext())
				{
					ManagementObject RegObj = (ManagementObject)ObjectEnum.Current;  //找到对应注册表
					// Strings.InStr returns a 1-based position or 0, so only captions containing
					// "(COM" go on to the DeviceID test.
					if (!(Strings.InStr(Conversions.ToString(RegObj["Caption"]), "(COM", CompareMethod.Binary) > 0))  //"Caption"找到对应注册项
						continue;                                                    //找不到选择继续
					if (RegObj["DeviceID"].ToString().IndexOf("+SQGDKJ") > 0)
					{
						// The name is the text between the first "(" and the first ")" of Name, so
						// "Adapter (COM7)" yields "COM7".
						strData = RegObj["Name"].ToString().Substring(RegObj["Name"].ToString().IndexOf("(") + 1, RegObj["Name"].ToString().IndexOf(")") - RegObj["Name"].ToString().IndexOf("(") - 1);
						CANstrData.Add(strData);
						continue;
					}
				}
			}
			finally
			{
				// The finally disposes the enumerator even if WMI throws. The exception still
				// reaches the caller, where comNumber_detectionPort turns it into a message.
				if (ObjectEnum != null)
					ObjectEnum.Dispose();
			}
		}
		/// <summary>
		/// Fires on the UI thread two seconds after the open handler starts dtimer. Clearing AutoBZ
		/// means a model reply arriving later no longer reports 已连接, and stopping the timer makes
		/// it fire only once per start.
		/// </summary>
		private void timer_Tick(object sender, EventArgs e)
		{
			AutoBZ = 0x00;
			dtimer.Stop();
			Dispatcher.Invoke(new Action(() =>
			{
				txtReceive.Text = "未连接！";
			}));
		}
		private double Filter(double data)
		{
			int i;
			double filter_sum = 0;
			filter_buf[8] = data;
			for (i = 0; i<9-1; i++)
			{
				filter_buf[i] = filter_buf[i + 1];
				filter_sum += filter_buf[i];
			}

			return (filter_sum / 9);
		}

		/// <summary>
		/// Runs on the UI thread, invoked by the reader with its Distance array and a status text.
		/// Only data[2] is used: it is plotted against the running counter time and shown with
		/// three decimals and an m, so 1.5 is shown as 1.500m.
		/// </summary>
		public void display(double[] data,string text)
		{
			point.X = time++;
			point.Y = data[2];
			distance.Text = data[2].ToString("f3") + 'm';
			// AppendAsync hands the point to the plot through the dispatcher rather than adding it
			// directly.
			dataSourceLine3.AppendAsync(Dispatcher, point);
			txtReceive.Text = text;
		}

		/// <summary>
		/// A new data source each time means the line starts empty; FitToView then resets the
		/// visible range.
		/// </summary>
		public void start()
		{
			dataSourceLine3 = new ObservableDataSource<Point>();
			graphLine3 = plotter1.AddLineGraph(dataSourceLine3, Colors.Red, 2, "距离");
			plotter1.Viewport.FitToView();
		}
		/// <summary>
		/// Only removes the line. start must follow before anything is plotted again, as in
		/// Button_Click_Clear.
		/// </summary>
		public void stop()
		{
			plotter1.Children.Remove(graphLine3);
		}

		/// <summary>
		/// Reapplies colours when the page loads, so the plot and labels follow the current light
		/// or dark theme and the accent colour.
		/// </summary>
		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			if (AppearanceManager.Current.ThemeSource.Equals(AppearanceManager.LightThemeSource))     //当主题为白色
			{
				plotter1.Background = System.Windows.Media.Brushes.White;
				plotter1.Foreground = new SolidColorBrush(AppearanceManager.Current.AccentColor);
				plotter1.BorderBrush = plotter1.Background;
				plotter1.AxisGrid.Background = System.Windows.Media.Brushes.LightBlue;
				plotter1.AxisGrid.Foreground = System.Windows.Media.Brushes.Red;
				plotter1.AxisGrid.BorderBrush = System.Windows.Media.Brushes.Red;

			}
			else
			{
				plotter1.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 37, 38));
				plotter1.Foreground = new SolidColorBrush(AppearanceManager.Current.AccentColor);
				plotter1.BorderBrush = plotter1.Background;
				plotter1.AxisGrid.Background = System.Windows.Media.Brushes.LightBlue;
				plotter1.AxisGrid.Foreground = System.Windows.Media.Brushes.Red;
				plotter1.AxisGrid.BorderBrush = System.Windows.Media.Brushes.Red;
			}
			// The == test compares references. Every handler that dims a box assigns the shared
			// Brushes.LightGray, so a dimmed box keeps its grey and only the active box takes the
			// current accent colour.
			if (ShuJuGeShi.BorderBrush == System.Windows.Media.Brushes.LightGray)
			{

			}
			else
			{
				ShuJuGeShi.BorderBrush = new SolidColorBrush(AppearanceManager.Current.AccentColor);
			}
			if (CeLiangMoShi.BorderBrush == System.Windows.Media.Brushes.LightGray)
			{

			}
			else
			{
				CeLiangMoShi.BorderBrush = new SolidColorBrush(AppearanceManager.Current.AccentColor);
			}
			if (XuanZeKuang.BorderBrush == System.Windows.Media.Brushes.LightGray)
			{

			}
			else
			{
				XuanZeKuang.BorderBrush = new SolidColorBrush(AppearanceManager.Current.AccentColor);
			}
			if (SetKuang.BorderBrush == System.Windows.Media.Brushes.LightGray)
			{

			}
			else
			{
				SetKuang.BorderBrush = new SolidColorBrush(AppearanceManager.Current.AccentColor);
			}
			SheBeiXinHao.Foreground = new SolidColorBrush(AppearanceManager.Current.AccentColor);
			SetBps.Foreground= new SolidColorBrush(AppearanceManager.Current.AccentColor);
			SetID.Foreground = new SolidColorBrush(AppearanceManager.Current.AccentColor);
			txtReceive.Foreground = new SolidColorBrush(AppearanceManager.Current.AccentColor);
			ComID.Foreground = new SolidColorBrush(AppearanceManager.Current.AccentColor);
			ComPortText.Foreground=new SolidColorBrush(AppearanceManager.Current.AccentColor);
			baudrateText.Foreground=new SolidColorBrush(AppearanceManager.Current.AccentColor);
			freqText.Foreground=new SolidColorBrush(AppearanceManager.Current.AccentColor);
			distance.Foreground = System.Windows.Media.Brushes.OrangeRed;
			qdValue.Foreground= new SolidColorBrush(AppearanceManager.Current.AccentColor);
		}

		/// <summary>
		/// Writes each plotted Y value on its own line. X values are only the sample counter and
		/// are not saved. Closing the writer also closes the FileStream under it.
		/// </summary>
		private void Button_Click_1(object sender, RoutedEventArgs e)
		{
			Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
			dialog.Filter = "文本文件|*.txt";
			if (dialog.ShowDialog() == true)
			{
				FileStream fs = new FileStream(dialog.FileName, FileMode.Create);
				StreamWriter sw = new StreamWriter(fs);
				for (int i = 0; i < dataSourceLine3.Collection.Count; i++)
				{
					sw.WriteLine(dataSourceLine3.Collection[i].Y.ToString());
				}
				sw.Close();
			}
		}

		//打开、关闭打开相关
		private void Button_Click_OpenCom(object sender, RoutedEventArgs e)                                  //打开运行
		{
			// One handler both opens and closes the port, choosing by the button caption. Opening
			// configures the port, starts the reader, sets up the adapter in CAN mode, sends a
			// stop frame, starts the timeout and sends the identity query. Closing aborts the
			// reader before closing the port.
			if (openCom.Content.Equals("打开接口"))                                                     //按键         
			{
				try                                                                                       //异常                               
				{
					string COM_CANStr = "";
					// A CAN entry maps back to its COM name and always opens at 115200, because
					// comBuadrate then holds a CAN bus rate rather than a serial rate. A COM entry
					// opens at the rate typed or chosen in comBuadrate.
					if (comNumber.Text.IndexOf("CAN") == 0)                                      //映射的是CAN口
					{
						COM_CANStr = comNumber.Text.Replace("CAN", "COM");
						serialPort1.PortName = COM_CANStr;
						serialPort1.BaudRate = 115200;
					}
					else                                                                       //COM口
					{
						serialPort1.PortName = comNumber.Text;
						serialPort1.BaudRate = Convert.ToInt32(comBuadrate.Text);
					}
					serialPort1.DataBits = 8;                                                             //配置预备
					serialPort1.Parity = Parity.None;
					serialPort1.StopBits = StopBits.One;
				}
				catch (Exception ex)                                                                        //异常抛出
				{
					// A rate text that isn't a number makes Convert.ToInt32 throw. The box then
					// goes back to its default, 500Kbps or 115200, and nothing is opened.
					FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("波特率：" + ex.Message, "警告", MessageBoxButton.OK);
					if (comNumber.Text.IndexOf("CAN") == 0)                                      //映射的是CAN口
					{
						comBuadrate.SelectedIndex = 13;
					}
					else
					{
						comBuadrate.SelectedIndex = 11;
					}
					return;
				}
				if (serialPort1.IsOpen == false)
				{
					try
					{
						serialPort1.Open();
					}
					catch (Exception ex)
					{
						FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage(ex.Message, "警告", MessageBoxButton.OK);
						return;
					}
					// The reader starts right after Open, before any command goes out, and
					// receives the port as its thread argument.
					threadReceiveSub = new Thread(new ParameterizedThreadStart(AsyReceiveData));
					threadReceiveSub.Start(serialPort1);
					openCom.Content = "关闭接口";
					CAN_ComID.IsEnabled = false;
					comNumber.IsEnabled = false;
					comBuadrate.IsEnabled = false;
					XuanZeKuang.BorderBrush = new SolidColorBrush(AppearanceManager.Current.AccentColor);
					SetKuang.BorderBrush = System.Windows.Media.Brushes.LightGray;
					try
					{
						// In CAN mode the adapter gets its ID and then its bus rate before any
						// device frame, with 10 ms between steps. Both methods end by discarding
						// the adapter's own replies.
						if (comNumber.Text.IndexOf("CAN") == 0)                                      //映射的是CAN口
						{
							PortMode = 0x01;
							USB_CANComID();
							Thread.Sleep(10);
							USB_CANComBps();
							Thread.Sleep(10);
						}
						else
						{
							PortMode = ComPortMode.UART;
						}
						byte[] sendData = { 0x55, 0x06, 0x00, 0x00, 0x00, 0x00, 0x88, 0xAA };         //快速停止数据发送
						serialPort1.Write(sendData, 0, sendData.Length);
						// The timeout starts before AutoSettings, so its two seconds cover the 50
						// ms pause here, the 200 ms delay inside AutoSettings and the wait for the
						// reply.
						dtimer.Start();
						Thread.Sleep(50);
						AutoSettings();
					}
					catch
					{
						// A write failure anywhere in this block undoes the open: the controls are
						// unlocked, the reader is aborted and the port is closed.
						FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("设备未响应", "警告", MessageBoxButton.OK);
						XuanZeKuang.BorderBrush = new SolidColorBrush(AppearanceManager.Current.AccentColor);
						SetKuang.BorderBrush = System.Windows.Media.Brushes.LightGray;
						openCom.Content = "打开接口";
						comNumber.IsEnabled = true;
						comBuadrate.IsEnabled = true;
						CAN_ComID.IsEnabled = true;
						threadReceiveSub.Abort();
						serialPort1.Close();
					}

				}
				else
				{
					FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("接口打开失败！", "警告", MessageBoxButton.OK);
				}
			}
			else
			{
				try
				{
					// Aborting first stops the reader's polling before Close, and SaveKuang goes
					// back to its thin white outline.
					threadReceiveSub.Abort();
					XuanZeKuang.BorderBrush = new SolidColorBrush(AppearanceManager.Current.AccentColor);
					SetKuang.BorderBrush = System.Windows.Media.Brushes.LightGray;
					SaveKuang.StrokeThickness = 1d;
					SaveKuang.Stroke = System.Windows.Media.Brushes.White;
					serialPort1.Close();
					openCom.Content = "打开接口";
					comNumber.IsEnabled = true;
					comBuadrate.IsEnabled = true;
					CAN_ComID.IsEnabled = true;
					serialPort1.DiscardInBuffer();
				}
				catch
				{

				}

			}
		}

		//设备信息上电
		Thread thread1 = null;
		Thread thread2 = null;
		DispatcherTimer dtimer = new DispatcherTimer();
		DispatcherTimer dtimer2 = new DispatcherTimer();
		/// <summary>
		/// Signature of display, so the reader can pass the sample array and text through
		/// Dispatcher.Invoke.
		/// </summary>
		private delegate void HandleInterfaceUpdateDelegate(double[] data,string text);
		private HandleInterfaceUpdateDelegate interfaceUpdateHandle;
		/// <summary>
		/// Shared with the reader. 0 means nothing pending, 1 a measurement frame passed its check,
		/// 2 text-stream mode, and 4 a two-frame model reply passed both checks. The reader acts on
		/// it after each byte and resets it to 0.
		/// </summary>
		private byte dataMode = 0x00;
		/// <summary>
		/// The reader waits until at least this many bytes are buffered: 8 for one frame, 16 for
		/// the two-frame model reply, 3 in text-stream mode.
		/// </summary>
		int ByteLength = 0x08;                                  //有效包的字节长度
		int AutoBZ = 0x00;                       //是否检测设备型号的标志位

		/// <summary>
		/// Sends the identity query (0x01) with AutoBZ set, so a valid reply completes the connect
		/// handshake. ByteLength goes to 16 before the write so the reader waits for both reply
		/// frames instead of taking the first one alone.
		/// </summary>
		private void AutoSettings()                                 //连接设备上电只发送一次
		{
			AutoBZ = 0x01;
			byte[] sendData = { 0x55, 0x01, 0x00, 0x00, 0x00, 0x00, 0xD3, 0xAA };
			if (serialPort1.IsOpen == true)
			{
				// This 200 ms pause runs on the caller's thread, which is the UI thread when
				// called from the open handler.
				Thread.Sleep(200);
				ByteLength = 0x10;                                                             //检测设备上电返回长度（16）
				serialPort1.Write(sendData, 0, sendData.Length);
			}
		}
		/// <summary>
		/// Sends the same stop frame as StopMeasure_Click, first setting ByteLength back to one
		/// eight-byte frame.
		/// </summary>
		private void AutoSTOP()
		{
			byte[] sendData = { 0x55, 0x06, 0x00, 0x00, 0x00, 0x00, 0x88, 0xAA };         //快速停止数据发送
			if (serialPort1.IsOpen == true)
			{
				ByteLength = 0x08;
				serialPort1.Write(sendData, 0, sendData.Length);
			}
		}
		byte[] CANGetCode = { 0x41, 0x54, 0x01, 0x00, 0x00, 0x00, 0x08, 0x55, 0x01, 0x00, 0x00, 0x00, 0x00, 0xD3, 0xAA, 0x0D, 0x0A };//从机应答帧
		/// <summary>
		/// Template for wrapping payload bytes in an adapter frame. The first six bytes stay fixed,
		/// byte 6 holds the payload count (8 here), bytes 7–14 carry the payload, and the last two
		/// end the frame with CR LF. CANsendYmodemPacket rewrites bytes 6–14 for each chunk.
		/// </summary>
		byte[] Ymmdata = { 0x41, 0x54, 0x01, 0x00, 0x00, 0x00, 0x08, 0x55, 0x0B, 0x00, 0x00, 0x00, 0x00, 0x7A, 0xAA, 0x0D, 0x0A };//CAN透传Y模数据帧头
		/// <summary>
		/// One-byte adapter frame: byte 6 is the count 1 and byte 7 the payload. The payload is set
		/// to STX before each packet and to EOT at the end of an upload, and the field keeps
		/// whichever value was written last.
		/// </summary>
		byte[] YmmTop = { 0x41, 0x54, 0x01, 0x00, 0x00, 0x00, 0x01, 0x02, 0x0D, 0x0A };                                    //CAN透传Y模数据结尾
		/// <summary>
		/// Busy loop on the reader thread. It polls BytesToRead, reads everything once at least
		/// ByteLength bytes are waiting, and runs a per-byte state machine over the buffer. Any
		/// exception drops the rest of that read, and polling continues. ThreadAbortException is
		/// rethrown at the end of the catch, so Abort still ends the thread.
		/// </summary>
		private void AsyReceiveData(Object serialPortobj)                            //另起一个线程实时接收串口数据
		{
			SerialPort serialPort = (SerialPort)serialPortobj;
			// state 0 looks for a header, 1 reads the command byte, 2–8 wait for the tail of one
			// reply type, and 10 matches no case. State 10 therefore skips the rest of the buffer
			// unless a dataMode branch resets it.
			int i = 0, state = 0, PingLv = 0x00;
			string SheBeiXinXiStr = "";
			string text = "";
			// Only slot 2 is filled, and display reads only that slot.
			double[] Distance = new double[5];                                       //距离
			while (true)
			{
				try
				{
					int readlen = serialPort.BytesToRead;
					// Fewer bytes than ByteLength means a frame is still arriving, so the loop
					// polls again without sleeping.
					if (readlen < ByteLength)
					{
						continue;
					}
					byte[] buf = new byte[readlen];
					serialPort.Read(buf, 0, readlen);
					// Each read starts matching from state 0; nothing carries over from the
					// previous buffer.
					state = 0;
					for (i = 0; i < readlen; )
					{
						switch (state)
						{
							case 0:
								// A 0x2E byte outside a frame switches to parsing the buffer as
								// text lines in the dataMode 2 branch below.
								if (buf[i] == 0x55) state = 1;                                       //汇报信息头
								else if (buf[i] == 0x2E)                                         //0x0D,0x0A
								{
									state = 10;
									dataMode = 2;
								}
								break;
							case 1:
								// The command byte selects which reply shape to wait for. An
								// unknown command leaves state at 1, so the following byte is
								// tried as a command.
								if (buf[i] == 0x07) state = 2;
								else if (buf[i] == 0x01) state = 3;                                   //上电设备型号返回
								else if (buf[i] == 0x08) state = 5;                                   //CAN地址返回
								else if (buf[i] == 0x11) state = 6;                               //CAN波特率回复
								else if (buf[i] == 0x12) state = 7;                               //CAN波特率设置回复
								else if (buf[i] == 0x19) state = 8;                                   //偏移距离回复
								break;
							case 2:
								// Measurement frame 55 07 b2 b3 b4 b5 crc AA. The tail is the 0xAA
								// with the 0x55 0x07 header seven bytes before it, so a data byte
								// 0xAA is passed over. The checksum covers the command byte and the
								// four bytes after it.
								if (buf[i] == 0xAA && i >= 7 && buf[i - 7] == 0x55 && buf[i - 6] == 0x07)
								{
									if (buf[i - 1] == verifyData(buf, i - 6, 5)) //数据校验
									{
										// Bytes 3–5 form a 24-bit big-endian value divided by
										// 1000. For example, 01 E2 40 is 123456, giving 123.456.
										// Byte 2 isn't used.
										Distance[2] = (buf[i - 2] | (buf[i - 3] << 8) | (buf[i - 4] << 16)) / 1000.00;	//读出数据返回
										// Hex dump of the whole frame, passed to display as the
										// status text.
										text = buf[i - 7].ToString("X2") + " " + buf[i - 6].ToString("X2") + " " + buf[i - 5].ToString("X2") + " " + buf[i - 4].ToString("X2") + " " +
												 buf[i - 3].ToString("X2") + " " + buf[i - 2].ToString("X2") + " " + buf[i - 1].ToString("X2") + " " + buf[i].ToString("X2");
										state = 10;
										dataMode = 1;
									}
									else
									{
										state = 0;
										dataMode = 0;
									}
								}
								else if ((buf[i] == 0x55) && (buf[i + 1] != 0xAA))//出现新的0x55帧头时重新开始
								{
									state = 1;
								}
								break;
							// After 55 01 the reply is two frames back to back; this state waits
							// for the 0xAA 0x55 seam between them.
							case 3:                                              //捕捉0xAA 0x55
								if (buf[i] == 0xAA && buf[i + 1] == 0x55)	//捕获到包头
								{
									state = 4;
								}
								break;
							case 4:
								// The second frame's tail is eight bytes after the seam, so a data
								// byte 0xAA is passed over.
								if (buf[i] == 0xAA && i >= 15 && buf[i - 8] == 0xAA && buf[i - 7] == 0x55)
								{
									// Both frames must pass their checks: the second frame's CRC
									// sits at i-1 over i-6..i-2, and the first frame's at i-9 over
									// i-14..i-10.
									if (buf[i - 1] == verifyData(buf, i - 6, 5) && buf[i - 9] == verifyData(buf, i - 14, 5))
									{
										state = 10;
										dataMode = 4;
									}
									else
									{
										this.Dispatcher.Invoke(new Action(() => { SheBeiXinHao.Text = "数据错误！"; }));
										state = 0;
										dataMode = 0;
									}
								}
								break;
							// Reply to the save command 0x08. The first 0xAA after the command
							// byte ends it, and the CRC check decides between the saved and failed
							// messages.
							case 5:
								if (buf[i] == 0xAA)
								{
									if (buf[i - 1] == verifyData(buf, i - 6, 5))
									{
										this.Dispatcher.Invoke(new Action(() => { txtReceive.Text = "保存成功"; }));
									}
									else
									{
										this.Dispatcher.Invoke(new Action(() => { txtReceive.Text = "保存失败"; }));
									}
									state = 10;
								}
								break;
							case 6:
								// Reply to the 0x11 ID query. Byte 5 is the ID and is copied into
								// both ID boxes. In CAN mode the adapter is then given the same ID
								// through USB_CANSetID.
								if (buf[i] == 0xAA && i >= 7 && buf[i - 7] == 0x55 && buf[i - 6] == 0x11)
								{
									state = 10;
									if (buf[i - 1] == verifyData(buf, i - 6, 5))
									{
										this.Dispatcher.Invoke(new Action(() => { CAN_ComID.Text = buf[i - 2].ToString(); IDSlider.Text = buf[i - 2].ToString(); }));
										if (PortMode == 0x01) USB_CANSetID();
									}
								}
								break;
							case 7:
								// Reply to the 0x12 rate command. Only a valid CRC together with
								// byte 5 equal to 0xFF produces a message.
								if (buf[i] == 0xAA)
								{
									state = 10;
									if (buf[i - 1] == verifyData(buf, i - 6, 5))
									{
										if (buf[i - 2] == 0xFF)
										{
											this.Dispatcher.Invoke(new Action(() => { txtReceive.Text = "BPS设置失败"; }));
										}
									}
								}
								break;

							case 8:
								// Reply to the 0x19 offset command. Success needs a valid CRC and
								// byte 5 equal to 0.
								if (buf[i] == 0xAA)
								{
									if (buf[i - 1] == verifyData(buf, i - 6, 5) && buf[i - 2] == 0x00)
									{
										this.Dispatcher.Invoke(new Action(() => { txtReceive.Text = "偏移成功"; }));
									}
									else
									{
										this.Dispatcher.Invoke(new Action(() => { txtReceive.Text = "偏移失败"; }));
									}
									state = 10;
								}
								break;
						}
						// These checks run after every byte, so a frame is acted on as soon as its
						// tail passes. Resetting state lets a later frame in the same buffer be
						// parsed.
						if (dataMode == 1)
						{
							interfaceUpdateHandle = new HandleInterfaceUpdateDelegate(display);
							this.Dispatcher.Invoke(interfaceUpdateHandle, Distance, text);
							dataMode = 0;
							state = 0;
						}
						else if (dataMode == 2)
						{
							// The whole buffer, not just the bytes after i, is decoded as UTF-8
							// and split on CR LF. Only pieces of 4 or 5 characters are taken as
							// numbers, so "1.23" becomes 1.23 while "12.345" is skipped.
							// Convert.ToSingle uses the current culture. Because dataMode is
							// checked after every byte, a dataMode of 2 left by the mode button
							// starts this parse right after the first byte of the next read.
							string result = Encoding.UTF8.GetString(buf);                                   //缓存转化为字符串格式
							string[] b = Regex.Split(result, "\r\n", RegexOptions.IgnoreCase);               //用"\r\n"进行分割
							foreach (string num in b)
							{
								if (!string.IsNullOrEmpty(num))
								{
									if (num.Length == 4 || num.Length == 5)
									{
										Distance[2] = Convert.ToSingle(num); //要比较是否大于0
										interfaceUpdateHandle = new HandleInterfaceUpdateDelegate(display);
										this.Dispatcher.Invoke(interfaceUpdateHandle, Distance, Distance[2].ToString("f2"));
									}
								}
							}
							state = 0;
							dataMode = 0;
							// Setting i to readlen ends the byte loop after the i++ below, since
							// the whole buffer has been used.
							i = readlen;
						}
						else if (dataMode == 4)
						{
							// Here i is the second frame's 0xAA, so i-13..i-10 are data bytes 2–5
							// of the first frame and i-5..i-2 those of the second. A clear top bit
							// in the first frame's byte 2 marks a plain model code, looked up in
							// the table below, with a three-part version from bytes 3–5.
							if (buf[i - 13] >> 7 == 0)
							{
								switch (buf[i - 13])
								{
									case 0:
										SheBeiXinXiStr = "未知";
										break;
									case 1:
										SheBeiXinXiStr = "LP40W-LVTTL";
										break;
									case 2:
										SheBeiXinXiStr = "LP20W-LVTTL";
										break;
									case 3:
										SheBeiXinXiStr = "LP40W-RS232";
										break;
									case 4:
										SheBeiXinXiStr = "LP20W-RS232";
										break;
									case 5:
										SheBeiXinXiStr = "LP40W-RS485";
										this.Dispatcher.Invoke(new Action(() => { GetPN.IsEnabled = false; }));
										break;
									case 6:
										SheBeiXinXiStr = "LP20W-RS485";
										this.Dispatcher.Invoke(new Action(() => { GetPN.IsEnabled = false; }));
										break;
									case 7:
										SheBeiXinXiStr = "LP40W-CAN";
										break;
									case 8:
										SheBeiXinXiStr = "LP20W-CAN";
										break;
									case 9:
										SheBeiXinXiStr = "LP40B-LVTTL";
										break;
									case 10:
										SheBeiXinXiStr = "LP20B-LVTTL";
										break;
									case 11:
										SheBeiXinXiStr = "LP40B-RS232";
										break;
									case 12:
										SheBeiXinXiStr = "LP20B-RS232";
										break;
									case 13:
										SheBeiXinXiStr = "LP40B-RS485";
										this.Dispatcher.Invoke(new Action(() => { GetPN.IsEnabled = false; }));
										break;
									case 14:
										SheBeiXinXiStr = "LP20B-RS485";
										this.Dispatcher.Invoke(new Action(() => { GetPN.IsEnabled = false; }));
										break;
									case 15:
										SheBeiXinXiStr = "LP40B-CAN";
										PortMode = 0x01;
										break;
									case 16:
										SheBeiXinXiStr = "LP20B-CAN";
										PortMode = 0x01;
										break;
									case 17:
										SheBeiXinXiStr = "LP40W-IIC";
										break;
									case 18:
										SheBeiXinXiStr = "LP40B-IIC";
										break;
									case 19:
										SheBeiXinXiStr = "LP20W-IIC";
										break;
									case 20:
										SheBeiXinXiStr = "LP20B-IIC";
										break;
									case 21:
										SheBeiXinXiStr = "LP40W-PWM";
										break;
									case 22:
										SheBeiXinXiStr = "LP40B-PWM";
										break;
									case 23:
										SheBeiXinXiStr = "LP20W-PWM";
										break;
									case 24:
										SheBeiXinXiStr = "LP20B-PWM";
										break;
									case 25:
										SheBeiXinXiStr = "LP40W-LL";
										break;
									case 26:
										SheBeiXinXiStr = "LP40B-LL";
										break;
									case 27:
										SheBeiXinXiStr = "LP20W-LL";
										break;
									case 28:
										SheBeiXinXiStr = "LP20B-LL";
										break;
									default:
										SheBeiXinXiStr = "设备型号错误";
										break;
								}

								this.Dispatcher.Invoke(new Action(() => { SheBeiXinHao.Text = SheBeiXinXiStr + " V" + buf[i - 12].ToString() + "." + buf[i - 11].ToString() + "." + buf[i - 10].ToString(); }));
							}
							else
							{
								// Otherwise the byte is a bit field. Bits 3–4 pick a series
								// prefix, with 3 giving the fallback, and bits 0–2 a range suffix,
								// where 5–7 add nothing. Shift binds tighter than &, so this is (b
								// >> 3) & 3; for example, 0x81 gives prefix 0 and range code 1.
								if ((buf[i - 13] >> 3 & 0x03) < 3)
								{
									if ((buf[i - 13] >> 3 & 0x03) == 0) SheBeiXinXiStr = "LPA";
									if ((buf[i - 13] >> 3 & 0x03) == 1) SheBeiXinXiStr = "LPB";
									if ((buf[i - 13] >> 3 & 0x03) == 2) SheBeiXinXiStr = "LPC";
								}
								else SheBeiXinXiStr = "LPx";
								if ((buf[i - 13] & 0x07) < 5)
								{
									if ((buf[i - 13] & 0x07) == 0) SheBeiXinXiStr = SheBeiXinXiStr + "15";
									if ((buf[i - 13] & 0x07) == 1) SheBeiXinXiStr = SheBeiXinXiStr + "30";
									if ((buf[i - 13] & 0x07) == 2) SheBeiXinXiStr = SheBeiXinXiStr + "60";
									if ((buf[i - 13] & 0x07) == 3) SheBeiXinXiStr = SheBeiXinXiStr + "120";
									if ((buf[i - 13] & 0x07) == 4) SheBeiXinXiStr = SheBeiXinXiStr + "240";
								}
								// The first frame's byte 3 continues the fields: bit 7 picks one
								// of two letters, bits 3–6 an interface code 0–11, bits 1–2 a
								// variant, and bit 0 a last suffix. The version then has two
								// parts, taken from bytes 4 and 5.
								if (buf[i - 12] >> 7 == 0)
									SheBeiXinXiStr = SheBeiXinXiStr + "B";
								else
									SheBeiXinXiStr = SheBeiXinXiStr + "W";
								if ((buf[i - 12] >> 3 & 0x0F) < 12)
								{
									switch (buf[i - 12] >> 3 & 0x0F)
									{
										case 0:
											SheBeiXinXiStr = SheBeiXinXiStr + "-LVTTL";
											break;
										case 1:
											SheBeiXinXiStr = SheBeiXinXiStr + "-IIC";
											break;
										case 2:
											SheBeiXinXiStr = SheBeiXinXiStr + "-RS232";
											break;
										case 3:
											SheBeiXinXiStr = SheBeiXinXiStr + "-RS485";
											break;
										case 4:
											SheBeiXinXiStr = SheBeiXinXiStr + "-CAN";
											break;
										case 5:
											SheBeiXinXiStr = SheBeiXinXiStr + "-PWM";
											break;
										case 6:
											SheBeiXinXiStr = SheBeiXinXiStr + "-4~20mA";
											break;
										case 7:
											SheBeiXinXiStr = SheBeiXinXiStr + "-0~5V";
											break;
										case 8:
											SheBeiXinXiStr = SheBeiXinXiStr + "-IO(NPN)";
											break;
										case 9:
											SheBeiXinXiStr = SheBeiXinXiStr + "-IO(PNP)";
											break;
										case 10:
											SheBeiXinXiStr = SheBeiXinXiStr + "-IO(3.3V)";
											break;
										case 11:
											SheBeiXinXiStr = SheBeiXinXiStr + "-0~10V";
											break;
										default:
											SheBeiXinXiStr = SheBeiXinXiStr + "-xxx";
											break;
									}
								}
								else SheBeiXinXiStr = SheBeiXinXiStr + "-xxx";
								if ((buf[i - 12] >> 1 & 0x03) < 3)
								{
									if ((buf[i - 12] >> 1 & 0x03) == 0) SheBeiXinXiStr = SheBeiXinXiStr + "-B";
									if ((buf[i - 12] >> 1 & 0x03) == 1) SheBeiXinXiStr = SheBeiXinXiStr + "-X";
									if ((buf[i - 12] >> 1 & 0x03) == 2) SheBeiXinXiStr = SheBeiXinXiStr + "-G";
								}
								else SheBeiXinXiStr = SheBeiXinXiStr + "-x";
								if ((buf[i - 12] & 0x01) == 0)
									SheBeiXinXiStr = SheBeiXinXiStr + "-W";
								else
									SheBeiXinXiStr = SheBeiXinXiStr + "-5";
								this.Dispatcher.Invoke(new Action(() => { SheBeiXinHao.Text = SheBeiXinXiStr + " V" + buf[i - 11].ToString() + "." + buf[i - 10].ToString(); }));
							}
							// A valid model answer while AutoBZ is set completes the connect
							// handshake. It stops the two-second timer before the timer can report
							// 未连接.
							if (SheBeiXinXiStr != "设备型号错误" && AutoBZ == 0x01)
							{
								dtimer.Stop();
								AutoBZ = 0x00;
								this.Dispatcher.Invoke(new Action(() => { txtReceive.Text = "已连接"; SheBeiXinXiStr = ""; }));
							}
							// The second frame's byte 2 gives the output mode. A value of 1 checks
							// the normal button and expects 8-byte frames. Any other value checks
							// the other mode button and switches the reader to text mode with
							// ByteLength 3.
							if (buf[i - 5] == 0x01)
							{
								this.Dispatcher.Invoke(new Action(() =>
								{
									PixhawkMoShi.IsChecked = false;
									PuTongMoShi.IsChecked = true;
								}));
								ByteLength = 0x08;
							}
							else
							{
								this.Dispatcher.Invoke(new Action(() =>
								{
									PixhawkMoShi.IsChecked = true;
									PuTongMoShi.IsChecked = false;
								}));
								ByteLength = 0x03;
							}
							// Byte 3 of the second frame selects which of the three query buttons
							// is checked. The values 0, 1 and 2 match the byte 5 values that
							// GetPN_Click, GetDeviceInfo_Click and GetPNB_Click send.
							if (buf[i - 4] == 0x00)
							{
								this.Dispatcher.Invoke(new Action(() =>
								{
									GetDeviceInfo.IsChecked = false;
									GetPN.IsChecked = true;
									GetPNB.IsChecked = false;
								}));
							}
							if (buf[i - 4] == 0x01)
							{
								this.Dispatcher.Invoke(new Action(() =>
								{
									GetDeviceInfo.IsChecked = true;
									GetPN.IsChecked = false;
									GetPNB.IsChecked = false;
								}));
							}
							if (buf[i - 4] == 0x02)
							{
								this.Dispatcher.Invoke(new Action(() =>
								{
									GetDeviceInfo.IsChecked = false;
									GetPN.IsChecked = false;
									GetPNB.IsChecked = true;
								}));
							}
							// Bytes 4–5 of the second frame are the measuring frequency,
							// big-endian: 03 E8 shows 1000, the same layout freqSet_Click writes.
							PingLv = (buf[i - 2] | (buf[i - 3] << 8));
							M1Slider.Dispatcher.Invoke(new Action(() =>
							{
								M1Slider.Text = PingLv.ToString();
							}));
							dataMode = 0;
							state = 0;
							// The CAN ID box is read on the UI thread. If it holds 0, the device
							// is asked for its ID with command 0x11, which is answered in state 6.
							// A non-numeric box makes int.Parse throw out of Invoke, ending this
							// read through the outer catch.
							int TextComID = 1;
							CAN_ComID.Dispatcher.Invoke(new Action(() =>
							{
								TextComID = int.Parse(CAN_ComID.Text);
							}));
							if (TextComID == 0)                            //CAN地址是0采用扩展地址
							{
								byte[] value = new byte[] { 0x55, 0x11, 0x00, 0x00, 0x00, 0x00, 0xAF, 0xAA };
								serialPort1.Write(value, 0, value.Length);
								ByteLength = 0x08;                                                             //设备信息返回长度（8）
							}
						}
						i++;
					}
				}
				catch (Exception)
				{
					continue;
				}
			}
		}

		/// <summary>
		/// Sets the adapter's CAN ID from CAN_ComID. It writes a fixed lead-in sequence, then the
		/// frame-format command as a line, then a fixed closing sequence, 50 ms apart. It then
		/// discards the input buffer so the adapter's replies don't reach the frame parser. The box
		/// is read through its dispatcher, so the call works from the reader thread too. For
		/// example, "3" becomes AT+CAN_FRAMEFORMAT=1,0,3,0.
		/// </summary>
		private void USB_CANComID()
		{
			if (serialPort1.IsOpen == true)
			{
				int TextBoxID = 0x00;
				string USB_IDStr = "";
				try
				{
					CAN_ComID.Dispatcher.Invoke(new Action(() =>
					{
						USB_IDStr = "AT+CAN_FRAMEFORMAT=1,0," + CAN_ComID.Text + ",0";    //设置CAN的ID
						TextBoxID = int.Parse(CAN_ComID.Text);
					}));
				}
				catch (Exception ex)
				{
					FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("ID：" + ex.Message, "警告", MessageBoxButton.OK);
					CAN_ComID.Text = "1";
					return;
				}
				// A value above 256 only shows a warning; the command is still sent.
				if (TextBoxID > 256)
				{
					FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("ID设置超出范围[1 - 256]", "警告", MessageBoxButton.OK);
				}
				byte[] sendData = { 0x41, 0x54, 0x2B, 0x43, 0x47, 0x0D, 0x0A };       //上电发送固定字节用于获取CAN设置参数，透传模式切MODBUS模式                            
				serialPort1.Write(sendData, 0, sendData.Length);
				System.Threading.Thread.Sleep(50);
				// WriteLine appends the port's NewLine, which is "\n" unless changed.
				serialPort1.WriteLine(USB_IDStr);
				System.Threading.Thread.Sleep(50);
				byte[] sendData1 = { 0x41, 0x54, 0x2B, 0x45, 0x54, 0x0D, 0x0A };
				serialPort1.Write(sendData1, 0, sendData1.Length);
				Thread.Sleep(50);
				serialPort1.DiscardInBuffer();
			}
			else
			{
				FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("请先打开接口！", "警告", MessageBoxButton.OK);
			}
		}

		/// <summary>
		/// Same sequence as USB_CANComID, but it takes the ID from IDSlider. The reader calls it
		/// after an ID reply has been copied into that box.
		/// </summary>
		private void USB_CANSetID()                                            //设置CAN ID
		{
			if (serialPort1.IsOpen == true)
			{
				int TextBoxID = 0x00;
				string USB_IDStr = "";
				try
				{
					IDSlider.Dispatcher.Invoke(new Action(() =>
					{
						USB_IDStr = "AT+CAN_FRAMEFORMAT=1,0," + IDSlider.Text + ",0";    //设置CAN的ID
						TextBoxID = int.Parse(IDSlider.Text);
					}));
				}
				catch (Exception ex)
				{
					FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("ID：" + ex.Message, "警告", MessageBoxButton.OK);
					IDSlider.Text = "1";
					return;
				}
				if (TextBoxID > 256)
				{
					FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("ID设置超出范围[1 - 256]", "警告", MessageBoxButton.OK);
				}
				byte[] sendData = { 0x41, 0x54, 0x2B, 0x43, 0x47, 0x0D, 0x0A };       //上电发送固定字节用于设置CAN设置参数，透传模式切MODBUS模式                            
				serialPort1.Write(sendData, 0, sendData.Length);
				System.Threading.Thread.Sleep(50);
				serialPort1.WriteLine(USB_IDStr);
				System.Threading.Thread.Sleep(50);
				byte[] sendData1 = { 0x41, 0x54, 0x2B, 0x45, 0x54, 0x0D, 0x0A };
				serialPort1.Write(sendData1, 0, sendData1.Length);
				Thread.Sleep(50);
				serialPort1.DiscardInBuffer();
			}
			else
			{
				FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("请先打开接口！", "警告", MessageBoxButton.OK);
			}
		}

		/// <summary>
		/// Changes the serial rate by closing the port, setting BaudRate from comBuadrate and
		/// reopening the same object. The reader keeps polling it; while the port is closed
		/// BytesToRead throws InvalidOperationException, which the reader's catch absorbs until
		/// Open returns.
		/// </summary>
		private void USB_TTLComBps()                //一些参数设置在从机检测时发送
		{
			try
			{
				if (serialPort1.IsOpen == true)
				{
					serialPort1.Close();
					comBuadrate.Dispatcher.Invoke(new Action(() =>
					{
						serialPort1.BaudRate = Convert.ToInt32(comBuadrate.Text);
					}));
					serialPort1.Open();
				}
				else
				{
					FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("请先打开接口！", "警告", System.Windows.MessageBoxButton.OK);
				}
			}
			catch (Exception ex)
			{
				FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage(ex.Message, "警告", MessageBoxButton.OK);
			}
		}

		/// <summary>
		/// Sets the adapter's CAN bus rate. Index + 1 is matched to the baudrate codes, so index 13
		/// becomes code 14 and AT+CAN_BAUD=500000. The command goes out between the same lead-in
		/// and closing sequences as the ID setters, and the input is then discarded.
		/// </summary>
		private void USB_CANComBps()
		{
			if (serialPort1.IsOpen == true)
			{
				int BPSComboBox = 14;
				string USB_BPSStr = "";
				CAN_BPS.Dispatcher.Invoke(new Action(() =>
				{
					// The index comes from comBuadrate, which in CAN mode holds COMCANBPSList, the
					// bus rate chosen when opening.
					BPSComboBox = comBuadrate.SelectedIndex + 1;
				}));
				switch (BPSComboBox)
				{
					case (int)baudrate.BANDRATE5K:
						USB_BPSStr = "AT+CAN_BAUD=5000";
						break;
					case (int)baudrate.BANDRATE10K:
						USB_BPSStr = "AT+CAN_BAUD=10000";
						break;
					case (int)baudrate.BANDRATE20K:
						USB_BPSStr = "AT+CAN_BAUD=20000";
						break;
					case (int)baudrate.BANDRATE25K:
						USB_BPSStr = "AT+CAN_BAUD=25000";
						break;
					case (int)baudrate.BANDRATE40K:
						USB_BPSStr = "AT+CAN_BAUD=40000";
						break;
					case (int)baudrate.BANDRATE50K:
						USB_BPSStr = "AT+CAN_BAUD=50000";
						break;
					case (int)baudrate.BANDRATE62_5K:
						USB_BPSStr = "AT+CAN_BAUD=62500";
						break;
					case (int)baudrate.BANDRATE80K:
						USB_BPSStr = "AT+CAN_BAUD=80000";
						break;
					case (int)baudrate.BANDRATE100K:
						USB_BPSStr = "AT+CAN_BAUD=100000";
						break;
					case (int)baudrate.BANDRATE125K:
						USB_BPSStr = "AT+CAN_BAUD=125000";
						break;
					case (int)baudrate.BANDRATE200K:
						USB_BPSStr = "AT+CAN_BAUD=200000";
						break;
					case (int)baudrate.BANDRATE250K:
						USB_BPSStr = "AT+CAN_BAUD=250000";
						break;
					case (int)baudrate.BANDRATE400K:
						USB_BPSStr = "AT+CAN_BAUD=400000";
						break;
					case (int)baudrate.BANDRATE500K:
						USB_BPSStr = "AT+CAN_BAUD=500000";
						break;
					case (int)baudrate.BANDRATE800K:
						USB_BPSStr = "AT+CAN_BAUD=800000";
						break;
					case (int)baudrate.BANDRATE1M:
						USB_BPSStr = "AT+CAN_BAUD=1000000";
						break;
					default:
						this.Dispatcher.Invoke(new Action(() => { txtReceive.Text = "设置BPS错误！"; }));
						break;
				}
				byte[] sendData = { 0x41, 0x54, 0x2B, 0x43, 0x47, 0x0D, 0x0A };       //上电发送固定字节用于设置CAN设置参数，透传模式切MODBUS模式                            
				serialPort1.Write(sendData, 0, sendData.Length);
				Thread.Sleep(50);
				serialPort1.WriteLine(USB_BPSStr);
				Thread.Sleep(50);
				byte[] sendData1 = { 0x41, 0x54, 0x2B, 0x45, 0x54, 0x0D, 0x0A };
				serialPort1.Write(sendData1, 0, sendData1.Length);
				Thread.Sleep(50);
				serialPort1.DiscardInBuffer();
			}
		}

		/// <summary>
		/// Same as USB_CANComBps, but reads CAN_BPS, the rate chosen for the device. SET_BPS_Click
		/// calls it after sending the rate command to the device.
		/// </summary>
		private void USB_CANSetBps()               //设置
		{
			if (serialPort1.IsOpen == true)
			{
				int BPSComboBox = 13;
				string USB_BPSStr = "";
				CAN_BPS.Dispatcher.Invoke(new Action(() =>
				{
					BPSComboBox = CAN_BPS.SelectedIndex + 1;
				}));
				switch (BPSComboBox)
				{
					case (int)baudrate.BANDRATE5K:
						USB_BPSStr = "AT+CAN_BAUD=5000";
						break;
					case (int)baudrate.BANDRATE10K:
						USB_BPSStr = "AT+CAN_BAUD=10000";
						break;
					case (int)baudrate.BANDRATE20K:
						USB_BPSStr = "AT+CAN_BAUD=20000";
						break;
					case (int)baudrate.BANDRATE25K:
						USB_BPSStr = "AT+CAN_BAUD=25000";
						break;
					case (int)baudrate.BANDRATE40K:
						USB_BPSStr = "AT+CAN_BAUD=40000";
						break;
					case (int)baudrate.BANDRATE50K:
						USB_BPSStr = "AT+CAN_BAUD=50000";
						break;
					case (int)baudrate.BANDRATE62_5K:
						USB_BPSStr = "AT+CAN_BAUD=62500";
						break;
					case (int)baudrate.BANDRATE80K:
						USB_BPSStr = "AT+CAN_BAUD=80000";
						break;
					case (int)baudrate.BANDRATE100K:
						USB_BPSStr = "AT+CAN_BAUD=100000";
						break;
					case (int)baudrate.BANDRATE125K:
						USB_BPSStr = "AT+CAN_BAUD=125000";
						break;
					case (int)baudrate.BANDRATE200K:
						USB_BPSStr = "AT+CAN_BAUD=200000";
						break;
					case (int)baudrate.BANDRATE250K:
						USB_BPSStr = "AT+CAN_BAUD=250000";
						break;
					case (int)baudrate.BANDRATE400K:
						USB_BPSStr = "AT+CAN_BAUD=400000";
						break;
					case (int)baudrate.BANDRATE500K:
						USB_BPSStr = "AT+CAN_BAUD=500000";
						break;
					case (int)baudrate.BANDRATE800K:
						USB_BPSStr = "AT+CAN_BAUD=800000";
						break;
					case (int)baudrate.BANDRATE1M:
						USB_BPSStr = "AT+CAN_BAUD=1000000";
						break;
					default:
						this.Dispatcher.Invoke(new Action(() => { txtReceive.Text = "设置BPS错误！"; }));
						break;
				}
				byte[] sendData = { 0x41, 0x54, 0x2B, 0x43, 0x47, 0x0D, 0x0A };       //上电发送固定字节用于设置CAN设置参数，透传模式切MODBUS模式                            
				serialPort1.Write(sendData, 0, sendData.Length);
				Thread.Sleep(50);
				serialPort1.WriteLine(USB_BPSStr);
				Thread.Sleep(50);
				byte[] sendData1 = { 0x41, 0x54, 0x2B, 0x45, 0x54, 0x0D, 0x0A };
				serialPort1.Write(sendData1, 0, sendData1.Length);
				Thread.Sleep(50);
				serialPort1.DiscardInBuffer();
			}
		}
		/// <summary>
		/// CRC-8 with polynomial 0x31, a zero start and MSB first, over len bytes starting at sta.
		/// crc is an int that grows past eight bits, but the higher bits never shift back down or
		/// reach the 0x80 test. The low byte returned therefore equals CRC8 on the same bytes; for
		/// example, the single byte 0x01 gives 0x31.
		/// </summary>
		private byte verifyData(byte[] buf, int sta, int len)                          //校验数据
		{
			int crc = 0;                                        /*寄存器结果*/
			int i, j;
			for (j = sta; (len--) != 0;)
			{
				crc = crc ^ buf[j++];
				for (i = 8; i > 0; --i)
				{
					if ((crc & 0x80) != 0)
						crc = (crc << 1) ^ 0x31;
					else
						crc = (crc << 1);
				}
			}
			return ((byte)crc);
		}

		//测量当前模式按键
		private void Button_Click_Clear(object sender, RoutedEventArgs e)                        //重新测量
		{
			XuanZeKuang.BorderBrush = new SolidColorBrush(AppearanceManager.Current.AccentColor);
			SetKuang.BorderBrush = System.Windows.Media.Brushes.LightGray;
			// Restarts the plot only: time goes back to 0, and stop then start replace the line
			// with an empty one. Nothing is sent to the device.
			time = 0;
			stop();
			start();
		}
		//设置模式点击
		private void PuTongMoShi_Click(object sender, RoutedEventArgs e)                             //点击普通模式
		{
			// Command 0x04 with byte 5 = 1 selects the normal output mode, and the reader goes
			// back to waiting for 8-byte frames.
			byte[] sendData = { 0x55, 0x04, 0x00, 0x00, 0x00, 0x01, 0x2E, 0xAA };
			if (serialPort1.IsOpen == true)
			{
				PuTongMoShi.IsChecked = true;
				PixhawkMoShi.IsChecked = false;
				serialPort1.Write(sendData, 0, sendData.Length);
				dataMode = 0;
				ByteLength = 0x08;                                                             //设备信息返回长度（8）
				txtReceive.Dispatcher.Invoke(new Action(() =>
				{
					txtReceive.Text = sendData[0].ToString("X2") + " " + sendData[1].ToString("X2") + " " + sendData[2].ToString("X2") + " " + sendData[3].ToString("X2") + " " + sendData[4].ToString("X2") + " " + sendData[5].ToString("X2") + " " + sendData[6].ToString("X2") + " " + sendData[7].ToString("X2");
				}));
			}
			else
			{
				PuTongMoShi.IsChecked = false;
				FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("请先打开接口！", "警告", MessageBoxButton.OK);
			}
			// Marks the data-format group as active and dims the measure-mode group.
			ShuJuGeShi.BorderBrush = new SolidColorBrush(AppearanceManager.Current.AccentColor);
			CeLiangMoShi.BorderBrush = System.Windows.Media.Brushes.LightGray;
		}
		/// <summary>
		/// Command 0x04 with byte 5 = 2 selects the other mode. dataMode 2 and ByteLength 3 make
		/// the reader treat its next read as text lines right away.
		/// </summary>
		private void PixhawkMoShi_Click(object sender, RoutedEventArgs e)                            //点击需要模式
		{
			byte[] sendData = { 0x55, 0x04, 0x00, 0x00, 0x00, 0x02, 0x7D, 0xAA };
			if (serialPort1.IsOpen == true)
			{
				PixhawkMoShi.IsChecked = true;
				PuTongMoShi.IsChecked = false;
				serialPort1.Write(sendData, 0, sendData.Length);
				dataMode = 0x02;
				ByteLength = 0x03;        //设置为接受一个有数据就发送
				txtReceive.Dispatcher.Invoke(new Action(() =>
				{
					txtReceive.Text = sendData[0].ToString("X2") + " " + sendData[1].ToString("X2") + " " + sendData[2].ToString("X2") + " " + sendData[3].ToString("X2") + " " + sendData[4].ToString("X2") + " " + sendData[5].ToString("X2") + " " + sendData[6].ToString("X2") + " " + sendData[7].ToString("X2");
				}));
			}
			else
			{
				PixhawkMoShi.IsChecked = false;
				FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("请先打开接口！", "警告", MessageBoxButton.OK);
			}
			ShuJuGeShi.BorderBrush = new SolidColorBrush(AppearanceManager.Current.AccentColor);
			CeLiangMoShi.BorderBrush = System.Windows.Media.Brushes.LightGray;
		}
		/// <summary>
		/// Command 0x05 has no reply case of its own in the reader; the handler only writes it and
		/// shows its hex.
		/// </summary>
		private void StartMeasure_Click(object sender, RoutedEventArgs e)                             //开始测量按键
		{
			byte[] sendData = { 0x55, 0x05, 0x00, 0x00, 0x00, 0x00, 0xCC, 0xAA };
			if (serialPort1.IsOpen == true)
			{
				serialPort1.Write(sendData, 0, sendData.Length);
				txtReceive.Dispatcher.Invoke(new Action(() =>
				{
					txtReceive.Text = sendData[0].ToString("X2") + " " + sendData[1].ToString("X2") + " " + sendData[2].ToString("X2") + " " + sendData[3].ToString("X2") + " " + sendData[4].ToString("X2") + " " + sendData[5].ToString("X2") + " " + sendData[6].ToString("X2") + " " + sendData[7].ToString("X2");
				}));
			}
			else
			{
				FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("请先打开接口！", "警告", MessageBoxButton.OK);
			}
		}
		/// <summary>
		/// Same stop frame as the one sent when the port opens.
		/// </summary>
		private void StopMeasure_Click(object sender, RoutedEventArgs e)                              //停止测量按键
		{
			byte[] sendData = { 0x55, 0x06, 0x00, 0x00, 0x00, 0x00, 0x88, 0xAA };
			if (serialPort1.IsOpen == true)
			{
				serialPort1.Write(sendData, 0, sendData.Length);
				txtReceive.Dispatcher.Invoke(new Action(() =>
				{
					txtReceive.Text = sendData[0].ToString("X2") + " " + sendData[1].ToString("X2") + " " + sendData[2].ToString("X2") + " " + sendData[3].ToString("X2") + " " + sendData[4].ToString("X2") + " " + sendData[5].ToString("X2") + " " + sendData[6].ToString("X2") + " " + sendData[7].ToString("X2");
				}));
			}
			else
			{
				FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("请先打开接口！", "警告", MessageBoxButton.OK);
			}
		}
		/// <summary>
		/// Command 0x0D with byte 5 = 1. The 0, 1 and 2 values sent by these three buttons are the
		/// ones the model reply's byte 3 maps back to checked buttons.
		/// </summary>
		private void GetDeviceInfo_Click(object sender, RoutedEventArgs e)                           //获取设备信息
		{
			byte[] sendData = { 0x55, 0x0D, 0x00, 0x00, 0x00, 0x01, 0xC3, 0xAA };
			if (serialPort1.IsOpen == true)
			{
				GetDeviceInfo.IsChecked = true;
				GetPN.IsChecked = false;
				GetPNB.IsChecked = false;
				serialPort1.Write(sendData, 0, sendData.Length);
				txtReceive.Dispatcher.Invoke(new Action(() =>
				{
					txtReceive.Text = sendData[0].ToString("X2") + " " + sendData[1].ToString("X2") + " " + sendData[2].ToString("X2") + " " + sendData[3].ToString("X2") + " " + sendData[4].ToString("X2") + " " + sendData[5].ToString("X2") + " " + sendData[6].ToString("X2") + " " + sendData[7].ToString("X2");
				}));
			}
			else
			{
				GetDeviceInfo.IsChecked = false;
				FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("请先打开接口！", "警告", MessageBoxButton.OK);
			}
			ShuJuGeShi.BorderBrush = System.Windows.Media.Brushes.LightGray;
			CeLiangMoShi.BorderBrush = new SolidColorBrush(AppearanceManager.Current.AccentColor);
		}
		private void GetPN_Click(object sender, RoutedEventArgs e)                                   //获取产品型号
		{
			byte[] sendData = { 0x55, 0x0D, 0x00, 0x00, 0x00, 0x00, 0xF2, 0xAA };
			if (serialPort1.IsOpen == true)
			{
				GetPN.IsChecked = true;
				GetDeviceInfo.IsChecked = false;
				GetPNB.IsChecked = false;
				serialPort1.Write(sendData, 0, sendData.Length);
				txtReceive.Dispatcher.Invoke(new Action(() =>
				{
					txtReceive.Text = sendData[0].ToString("X2") + " " + sendData[1].ToString("X2") + " " + sendData[2].ToString("X2") + " " + sendData[3].ToString("X2") + " " + sendData[4].ToString("X2") + " " + sendData[5].ToString("X2") + " " + sendData[6].ToString("X2") + " " + sendData[7].ToString("X2");
				}));
			}
			else
			{
				GetPN.IsChecked = false;
				FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("请先打开接口！", "警告", MessageBoxButton.OK);
			}
			ShuJuGeShi.BorderBrush = System.Windows.Media.Brushes.LightGray;
			CeLiangMoShi.BorderBrush = new SolidColorBrush(AppearanceManager.Current.AccentColor);
		}
		private void GetPNB_Click(object sender, RoutedEventArgs e)                                  //获得B组上电产品型号
		{
			byte[] sendData = { 0x55, 0x0D, 0x00, 0x00, 0x00, 0x02, 0x90, 0xAA };
			if (serialPort1.IsOpen == true)
			{
				GetPNB.IsChecked = true;
				GetDeviceInfo.IsChecked = false;
				GetPN.IsChecked = false;
				serialPort1.Write(sendData, 0, sendData.Length);
				txtReceive.Dispatcher.Invoke(new Action(() =>
				{
					txtReceive.Text = sendData[0].ToString("X2") + " " + sendData[1].ToString("X2") + " " + sendData[2].ToString("X2") + " " + sendData[3].ToString("X2") + " " + sendData[4].ToString("X2") + " " + sendData[5].ToString("X2") + " " + sendData[6].ToString("X2") + " " + sendData[7].ToString("X2");
				}));
			}
			else
			{
				GetPNB.IsChecked = false;
				FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("请先打开接口！", "警告", MessageBoxButton.OK);
			}
			ShuJuGeShi.BorderBrush = System.Windows.Media.Brushes.LightGray;
			CeLiangMoShi.BorderBrush = new SolidColorBrush(AppearanceManager.Current.AccentColor);
		}
		/// <summary>
		/// Command 0x08, answered in reader state 5. SaveKuang goes back to its thin white outline,
		/// which the setting commands change to a thick accent stroke.
		/// </summary>
		private void SavePara_Click(object sender, RoutedEventArgs e)                                //保存参数
		{
			byte[] sendData = { 0x55, 0x08, 0x00, 0x00, 0x00, 0x00, 0x3E, 0xAA };
			if (serialPort1.IsOpen == true)
			{
				serialPort1.Write(sendData, 0, sendData.Length);
				txtReceive.Dispatcher.Invoke(new Action(() =>
				{
					txtReceive.Text = sendData[0].ToString("X2") + " " + sendData[1].ToString("X2") + " " + sendData[2].ToString("X2") + " " + sendData[3].ToString("X2") + " " + sendData[4].ToString("X2") + " " + sendData[5].ToString("X2") + " " + sendData[6].ToString("X2") + " " + sendData[7].ToString("X2");
				}));
				ByteLength = 0x08;                                                             //保存设备信息返回长度
				SaveKuang.StrokeThickness = 1d;
				SaveKuang.Stroke = System.Windows.Media.Brushes.White;
			}
			else
			{
				FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("请先打开接口！", "警告", MessageBoxButton.OK);
			}
		}
		/// <summary>
		/// Builds frame 0x03 from the frequency box: the value goes in bytes 4–5 and the CRC-8 of
		/// bytes 1–5 in byte 6, replacing the template's values. Values above 8000 are rejected
		/// before anything is sent.
		/// </summary>
		private void freqSet_Click(object sender, RoutedEventArgs e)                            //设置频率
		{
			byte[] sendData = { 0x55, 0x03, 0x00, 0x00, 0x00, 0xE8, 0x11, 0xAA };
			byte[] CRC8value = new byte[5];
			SetKuang.BorderBrush = new SolidColorBrush(AppearanceManager.Current.AccentColor);
			XuanZeKuang.BorderBrush = System.Windows.Media.Brushes.LightGray;
			if (serialPort1.IsOpen == true)
			{
				int TextBoxHZ = 0x00;
				try
				{
					M1Slider.Dispatcher.Invoke(new Action(() =>
					{
						// int.Parse inside Invoke throws back to this catch on empty or
						// non-numeric text, and the box is reset to 50.
						TextBoxHZ = int.Parse(M1Slider.Text);
					}));
				}
				catch (Exception ex)
				{
					FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("测量频率：" + ex.Message, "警告", MessageBoxButton.OK);
					M1Slider.Text = "50";
					return;
				}
				if (TextBoxHZ > 8000)
				{
					FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("测量频率设置超出范围[1 - 8000]", "警告", MessageBoxButton.OK);
					return;
				}
				// Big-endian split: 1000 becomes 03 E8.
				sendData[4] = (byte)(TextBoxHZ >> 8);
				sendData[5] = (byte)TextBoxHZ;
				CRC8value[0] = sendData[1];
				CRC8value[1] = sendData[2];
				CRC8value[2] = sendData[3];
				CRC8value[3] = sendData[4];
				CRC8value[4] = sendData[5];
				sendData[6] = CRC8(CRC8value);
				serialPort1.Write(sendData, 0, sendData.Length);
				SaveKuang.StrokeThickness = 3d;
				SaveKuang.Stroke = new SolidColorBrush(AppearanceManager.Current.AccentColor);
				txtReceive.Dispatcher.Invoke(new Action(() =>
				{
					txtReceive.Text = sendData[0].ToString("X2") + " " + sendData[1].ToString("X2") + " " + sendData[2].ToString("X2") + " " + sendData[3].ToString("X2") + " " + sendData[4].ToString("X2") + " " + sendData[5].ToString("X2") + " " + sendData[6].ToString("X2") + " " + sendData[7].ToString("X2");
				}));
			}
			else
			{
				FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("请先打开接口！", "警告", MessageBoxButton.OK);
			}
		}
		/// <summary>
		/// Command 0x11 with the ID in byte 5. The byte cast keeps only the low eight bits, so
		/// values 0–255 travel unchanged.
		/// </summary>
		private void IDSett_Click(object sender, RoutedEventArgs e)                             //设置ID
		{
			byte[] sendData = { 0x55, 0x11, 0x00, 0x00, 0x00, 0x00, 0xEB, 0xAA };
			byte[] CRC8value = new byte[5];
			SetKuang.BorderBrush = new SolidColorBrush(AppearanceManager.Current.AccentColor);
			XuanZeKuang.BorderBrush = System.Windows.Media.Brushes.LightGray;
			if (serialPort1.IsOpen == true)
			{
				int TextBoxID = 0x00;
				try
				{
					M1Slider.Dispatcher.Invoke(new Action(() =>
					{
						TextBoxID = int.Parse(IDSlider.Text);
					}));
				}
				catch (Exception ex)
				{
					FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("ID：" + ex.Message, "警告", MessageBoxButton.OK);
					IDSlider.Text = "1";
					return;
				}
				if (TextBoxID > 256)
				{
					FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("ID设置超出范围[1 - 256]", "警告", MessageBoxButton.OK);
					return;
				}
				sendData[5] = (byte)TextBoxID;
				CRC8value[0] = sendData[1];
				CRC8value[1] = sendData[2];
				CRC8value[2] = sendData[3];
				CRC8value[3] = sendData[4];
				CRC8value[4] = sendData[5];
				sendData[6] = CRC8(CRC8value);
				serialPort1.Write(sendData, 0, sendData.Length);
				ByteLength = 0x08;
				SaveKuang.StrokeThickness = 3d;
				SaveKuang.Stroke = new SolidColorBrush(AppearanceManager.Current.AccentColor);
				txtReceive.Dispatcher.Invoke(new Action(() =>
				{
					txtReceive.Text = sendData[0].ToString("X2") + " " + sendData[1].ToString("X2") + " " + sendData[2].ToString("X2") + " " + sendData[3].ToString("X2") + " " + sendData[4].ToString("X2") + " " + sendData[5].ToString("X2") + " " + sendData[6].ToString("X2") + " " + sendData[7].ToString("X2");
				}));
			}
			else
			{
				FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("请先打开接口！", "警告", MessageBoxButton.OK);
			}
		}
		/// <summary>
		/// Byte-wide form of verifyData's CRC, taken over the whole buffer. The send handlers pass
		/// bytes 1–5 of a frame and store the result in byte 6.
		/// </summary>
		public byte CRC8(byte[] buffer)
		{
			byte crc = 0;
			for (int i = 0; i < buffer.Length; i++)
			{
				crc = (byte)(crc ^ buffer[i]);

				for (int j = 0; j < 8; ++j)
				{
					if ((crc & 0x80) != 0)
						crc = (byte)((crc << 1) ^ 0x31);
					else
						crc = (byte)(crc << 1);
				}
			}
			return crc;
		}
		private void SheBeiXinXi_ShangDian()
		{
			byte[] sendData = { 0x55, 0x01, 0x00, 0x00, 0x00, 0x00, 0xD3, 0xAA };
			if (serialPort1.IsOpen == true)
			{
				serialPort1.Write(sendData, 0, sendData.Length);
				txtReceive.Dispatcher.Invoke(new Action(() =>
				{
					txtReceive.Text = sendData[0].ToString("X2") + " " + sendData[1].ToString("X2") + " " + sendData[2].ToString("X2") + " " + sendData[3].ToString("X2") + " " + sendData[4].ToString("X2") + " " + sendData[5].ToString("X2") + " " + sendData[6].ToString("X2") + " " + sendData[7].ToString("X2");
				}));
			}
			else
			{
				FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("请先打开接口！", "警告", MessageBoxButton.OK);
			}
		}
		/// <summary>
		/// Sends the identity query without setting AutoBZ, so the reply updates the model labels
		/// but not the connection status. ByteLength 16 makes the reader wait for both reply
		/// frames.
		/// </summary>
		private void SheBeiXinXi_Click(object sender, RoutedEventArgs e)                                   //设备型号显示
		{
			byte[] sendData = { 0x55, 0x01, 0x00, 0x00, 0x00, 0x00, 0xD3, 0xAA };
			ByteLength = 0x10;
			if (serialPort1.IsOpen == true)
			{
				serialPort1.Write(sendData, 0, sendData.Length);
				txtReceive.Dispatcher.Invoke(new Action(() =>
				{
					txtReceive.Text = sendData[0].ToString("X2") + " " + sendData[1].ToString("X2") + " " + sendData[2].ToString("X2") + " " + sendData[3].ToString("X2") + " " + sendData[4].ToString("X2") + " " + sendData[5].ToString("X2") + " " + sendData[6].ToString("X2") + " " + sendData[7].ToString("X2");
				}));
			}
			else
			{
				FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("请先打开接口！", "警告", MessageBoxButton.OK);
			}
		}
		/// <summary>
		/// Prepares and runs a firmware upgrade. The port is switched to 115200 if needed, with the
		/// reader restarted around the change. The reader is then aborted so nothing else reads the
		/// port, the 0x0B upgrade command is sent, and UpgradeBox is shown modally.
		/// </summary>
		private void GuJianShenJi_Click(object sender, RoutedEventArgs e)                                 //固件升级按键
		{
			if (serialPort1.IsOpen == true)
			{
				OpenFileDialog openFileDialog = new OpenFileDialog();
				openFileDialog.Filter = "Bin文件|*.bin";
				openFileDialog.ValidateNames = true;
				openFileDialog.CheckFileExists = true;
				openFileDialog.CheckPathExists = true;
				if (openFileDialog.ShowDialog() == true)
				{
					PathText = openFileDialog.FileName;
					if (PathText == "")
					{
						MessageBox.Show("Bin文件路径不能为空！", "警告", MessageBoxButton.OK);
					}
					else
					{
						// A port at another rate is closed, switched and reopened. A new reader is
						// started on it because the old one was aborted before the close.
						if (serialPort1.BaudRate != 115200)              //配置成115200
						{
							threadReceiveSub.Abort();
							serialPort1.Close();
							serialPort1.BaudRate = 115200;
							serialPort1.Open();
							threadReceiveSub = new Thread(new ParameterizedThreadStart(AsyReceiveData));
							threadReceiveSub.Start(serialPort1);
							Thread.Sleep(50);
						}
						// Abort with an argument passes serialPort1 as the abort's state
						// information; the thread ends as with plain Abort.
						threadReceiveSub.Abort(serialPort1);
						byte[] sendData = { 0x55, 0x0B, 0x00, 0x00, 0x00, 0x00, 0x7A, 0xAA };
						serialPort1.Write(sendData, 0, sendData.Length);
						txtReceive.Dispatcher.Invoke(new Action(() =>
						{
							txtReceive.Text = sendData[0].ToString("X2") + " " + sendData[1].ToString("X2") + " " + sendData[2].ToString("X2") + " " + sendData[3].ToString("X2") + " " + sendData[4].ToString("X2") + " " + sendData[5].ToString("X2") + " " + sendData[6].ToString("X2") + " " + sendData[7].ToString("X2");
						}));
						UpgradeBox upgradeBox = new UpgradeBox();
						upgradeBox.ShowDialog();
						// ShowDialog blocks until UpgradeBox closes, so this queued work runs
						// afterwards. It closes the port and unlocks the connection controls,
						// leaving the page as if the port had been closed.
						Dispatcher.BeginInvoke(new Action(() =>
						{
							serialPort1.Close();                   //防止Bin打开未关闭
							comBuadrate.IsEnabled = true;
							CAN_ComID.IsEnabled = true;
							comNumber.IsEnabled = true;
							openCom.Content = "打开接口";

						}));
					}
				}
			}
			else
			{
				FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("请先打开接口！", "警告", MessageBoxButton.OK);
			}
		}
		/// <summary>
		/// YModem through the CAN adapter. After two fixed sequences to the adapter, it sends the
		/// wrapped upgrade command and waits for a wrapped 'C'. It then sends block 0 and expects a
		/// wrapped ACK, sends 1024-byte blocks, each checked for an ACK, and ends with two EOTs and
		/// an all-zero block 0. All reads go straight to the port without the reader thread.
		/// </summary>
		private void CanYmodemUploadFile()
		{
			int packetNumber = 0;//序号
			// Bytes 7–14 are the same eight bytes GuJianShenJi_Click sends as the upgrade command,
			// here wrapped in one adapter frame.
			Byte[] YMhand = { 0x41, 0x54, 0x01, 0x00, 0x00, 0x00, 0x08, 0x55, 0x0B, 0x00, 0x00, 0x00, 0x00, 0x7A, 0xAA, 0x0D, 0x0A };
			int invertedPacketNumber = (255 - packetNumber);//序号反码
			byte[] databin = new byte[1024];//1024 数据
			byte[] CRC = new byte[2];//CRC码
			int dataSize = 1024;//数据长度
			int crcSize = 2;
			int findEnd = 0;//查找帧尾标志
			int receiveCount = 0;
			byte[] OpenInCAN = { 0x41, 0x54, 0x2B, 0x43, 0x47, 0x0D, 0x0A };
			serialPort1.Write(OpenInCAN, 0, OpenInCAN.Length);
			Thread.Sleep((50));
			byte[] ATInCAN = { 0x41, 0x54, 0x2B, 0x41, 0x54, 0x0D, 0x0A };
			serialPort1.Write(ATInCAN, 0, ATInCAN.Length);
			string path = PathText;
			FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
			Thread.Sleep((50));
			serialPort1.Write(YMhand, 0, YMhand.Length);
			try
			{
				try
				{
					do
					{
						byte[] Yrecbuff;
						int databits = serialPort1.BytesToRead;
						// Replies are matched as adapter frames: two fixed header bytes, then
						// bytes 2 and 3 equal to YMhand's, then a skip to a count byte of 1, then
						// a payload of 0x43 ('C'). A read happens only once more than nine bytes
						// are waiting, polled every 10 ms.
						if (databits > 9)       //满足CAN包大小
						{
							Yrecbuff = new byte[databits];
							serialPort1.Read(Yrecbuff, 0, databits);
							receiveCount = 0;
							for (int i = 0; i < databits; i++)
							{
								switch (receiveCount)
								{
									case 0://帧头1
										if (Yrecbuff[i] == 0x41) receiveCount = 1;
										break;
									case 1://帧头2
										if (Yrecbuff[i] == 0x54) receiveCount = 2;
										else
										{
											receiveCount = 0;
											this.Dispatcher.Invoke(new Action(() => { txtReceive.Text = "CAN协议错误"; }));

										}
										break;
									case 2://同步字段作为id进来验证
										if (Yrecbuff[i] == YMhand[2]) receiveCount = 3;
										else
										{
											receiveCount = 0;
											this.Dispatcher.Invoke(new Action(() => { txtReceive.Text = "ID匹配错误"; }));
										}
										break;
									case 3:
										if (Yrecbuff[i] == YMhand[3]) receiveCount = 4;
										else
										{
											receiveCount = 0;
											this.Dispatcher.Invoke(new Action(() => { txtReceive.Text = "ID匹配错误"; }));
										}
										break;
									case 4:
										if (Yrecbuff[i] == 0x01) receiveCount = 5;
										break;
									case 5:
										if (Yrecbuff[i] == 0x43) //为C
										{
											receiveCount = 8;
											i = databits;      //退出
											findEnd = 1;
										}
										else
										{
											receiveCount = 0;
										}
										break;
								}
							}
						}
						Thread.Sleep(10);//最大值时 1024*1024/9
					} while (findEnd == 0);
					// 30 ms pause after the 'C' before block 0 goes out.
					Thread.Sleep((30));
					sendYmodemInitialPacket(0x02, packetNumber, invertedPacketNumber, databin, dataSize, path, fileStream, CRC, crcSize);
					// One read after 500 ms. The block-0 answer must be a one-byte frame carrying
					// ACK 0x06 somewhere in what has arrived.
					Thread.Sleep((500));
					int databits1 = serialPort1.BytesToRead;
					byte[] Yrecbuff1 = new byte[databits1];
					serialPort1.Read(Yrecbuff1, 0, databits1);
					receiveCount = 0;
					if (databits1 > 9)       //满足CAN包大小
					{
						for (int i = 0; i < databits1; i++)
						{
							switch (receiveCount)
							{
								case 0://帧头1
									if (Yrecbuff1[i] == 0x41) receiveCount = 1;
									break;
								case 1://帧头2
									if (Yrecbuff1[i] == 0x54) receiveCount = 2;
									else
									{
										receiveCount = 0;
										this.Dispatcher.Invoke(new Action(() => { txtReceive.Text = "ID匹配错误"; }));


									}
									break;
								case 2://同步字段作为id进来验证
									if (Yrecbuff1[i] == YMhand[2]) receiveCount = 3;
									else
									{
										receiveCount = 0;
									}
									break;
								case 3:
									if (Yrecbuff1[i] == YMhand[3]) receiveCount = 4;
									break;
								case 4:
									if (Yrecbuff1[i] == 0x01) receiveCount = 5;
									break;
								case 5:
									if (Yrecbuff1[i] == 0x06)
									{
										receiveCount = 8;
										i = databits1;
									}
									else
									{
										receiveCount = 0;
									}
									break;
							}
						}
					}
					else
					{
						Console.WriteLine("长度不够");
					}
					// Any outcome other than the full match, including ten or fewer bytes, counts
					// as no ACK. The UI is reset on the dispatcher and the method returns, and the
					// finally closes the file.
					if (receiveCount != 8)
					{
						this.txtReceive.Dispatcher.BeginInvoke(new Action(() =>
						{
							txtReceive.Text = "未接受到ACK，文件名包接受失败";
							thread1.Abort();
							serialPort1.Close();
							comNumber.IsEnabled = true;
							openCom.Content = "打开接口";
						}));
						return;
					}
					do
					{
						// Each block is the next 1024 bytes, zero-padded at the end of the file. A
						// 2500-byte file gives blocks 1, 2 and 3, the last with 452 data bytes and
						// 572 zeros. The next read returns 0 and ends the loop, since dataSize
						// stays 1024.
						int bytesRead = fileStream.Read(databin, 0, 1024);
						if (bytesRead == 0)
						{
							break;
						}
						if (bytesRead != 1024)
						{
							for (int i = bytesRead; i < 1024; ++i)
							{
								databin[i] = 0;
							}
						}
						// Block numbers run 1 to 255 and then wrap to 0. The inverted number is
						// 255 minus the block number, for example 1 and 254.
						packetNumber += 1;//序号
										   //序号为数据包的序号（低8字节，开始为01，到255，再回到00），
										   //循环发送，序号为00表示传输结束。接收方收到后，先用255减去序号，
										   //如果与反序号相同，接收数据，否则丢弃
						if (packetNumber > 255)
						{
							packetNumber -= 256;
						}
						Console.WriteLine(packetNumber);
						invertedPacketNumber = 255 - packetNumber;
						Crc16Ccitt crc16 = new Crc16Ccitt(InitialCrcValue.Zeros);//校验码
						CRC = crc16.ComputeChecksumBytes(databin);
						CANsendYmodemPacket(0x02, packetNumber, invertedPacketNumber, databin, dataSize, CRC, crcSize);
						// There is no extra wait here, because CANsendYmodemPacket already sleeps
						// 100 ms after its last frame. An ACK is any frame start whose bytes 6 and
						// 7 are 0x01 and 0x06.
						int databits2 = serialPort1.BytesToRead;
						byte[] Yrecbuff2 = new byte[databits2];
						serialPort1.Read(Yrecbuff2, 0, databits2);
						receiveCount = 0;
						if (databits2 > 9)       //满足CAN包大小
						{
							for (int i = 0; i + 7 < databits2; i++)
							{
								if (Yrecbuff2[i] == 0x41)//包头2个字节
								{
									if ((Yrecbuff2[i + 1] == 0x54) && (Yrecbuff2[i + 6] == 0x01) && (Yrecbuff2[i + 7] == 0x06))
									{
										receiveCount = 8;
										break;
									}
								}
							}
						}
						else
						{
							Console.WriteLine("长度不够");
						}
						if (receiveCount != 8)      //未接受到ACK，包文件发送错误
						{
							this.txtReceive.Dispatcher.BeginInvoke(new Action(() =>
							{
								txtReceive.Text = packetNumber + "-未接收到ACK";
								thread1.Abort();
								serialPort1.Close();
								comNumber.IsEnabled = true;
								openCom.Content = "打开接口";
							}));
							Console.WriteLine(packetNumber + "-未接收到ACK");
							return;
						}
					} while (1024 == dataSize);
					Thread.Sleep(50);
					// YmmTop's payload byte becomes EOT (0x04), wrapped in one CAN frame. As on the
					// serial link, it is sent twice: the receiver answers the first.
					YmmTop[7] = 0x04;
					serialPort1.Write(YmmTop, 0, YmmTop.Length);
					Thread.Sleep(50);
					serialPort1.Write(YmmTop, 0, YmmTop.Length);
					//依次写入头、序号、反序号
					packetNumber = 0x00;
					invertedPacketNumber = (255 - packetNumber);//序号反码
					// The closing block 0 is all zeros, which YModem treats as the end of the
					// batch.
					databin = new byte[1024];//1024 数据
					CRC = new byte[2];//CRC码
					sendYmodemClosingPacket(0x02, packetNumber, invertedPacketNumber, databin, dataSize, CRC, crcSize);
				}
				catch (TimeoutException)
				{
					this.Dispatcher.BeginInvoke(new Action(() => { txtReceive.Text = "其他错误！"; }));
					return;
				}
			}
			finally
			{
				// The file is closed on every path out of the try, including the early returns on
				// a missing ACK.
				fileStream.Close();
				findEnd = 0;
			}
			this.txtReceive.Dispatcher.BeginInvoke(new Action(() =>
			{
				txtReceive.Text = "烧写成功！";
				openCom.Content = "打开接口";
				serialPort1.Close();
				comNumber.IsEnabled = true;
			}));
		}

		/// <summary>
		/// Raw YModem on the serial port using blocking ReadByte. The sequence is 'C', block 0 with
		/// name and size, ACK then 'C', then an ACK for each 1024-byte block, then two EOTs with
		/// one reply byte read between them, then the all-zero closing block. ReadByte throws
		/// TimeoutException only when the port has a ReadTimeout; it is then reported as 其他错误！.
		/// </summary>
		private void YmodemUploadFile()
		{
			int packetNumber = 0;//序号
			int invertedPacketNumber = (255 - packetNumber);//序号反码
			byte[] databin = new byte[1024];//1024 数据
			byte[] CRC = new byte[2];//CRC码
			int dataSize = 1024;//数据长度
			int crcSize = 2;
			string path = PathText;
			FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
			try
			{
				// Blocks until the receiver's first byte. Anything but 'C' (0x43) is reported, but
				// the header block is still sent.
				if (serialPort1.ReadByte() != 0x43)
				{
					this.Dispatcher.BeginInvoke(new Action(() => { txtReceive.Text = "未检测到LP40"; }));
				}
				sendYmodemInitialPacket(0x02, packetNumber, invertedPacketNumber, databin, dataSize, path, fileStream, CRC, crcSize);
				if (serialPort1.ReadByte() != 0x06)
				{
					this.txtReceive.Dispatcher.BeginInvoke(new Action(() =>
					{
						txtReceive.Text = "未接受到ACK，文件名包接受失败";
						thread1.Abort();
						serialPort1.Close();
						comNumber.IsEnabled = true;
						openCom.Content = "打开接口";
					}));
					return;
				}
				// After acknowledging block 0, the receiver must send 'C' again before data blocks
				// start.
				var endSign = (byte)serialPort1.ReadByte();
				Console.WriteLine(endSign);
				if (endSign != 0x43)
				{
					this.txtReceive.Dispatcher.BeginInvoke(new Action(() =>
					{
						txtReceive.Text = "接受到文件包，未接收到C";
						thread1.Abort();
						serialPort1.Close();
						comNumber.IsEnabled = true;
						openCom.Content = "打开接口";
					}));
					return;
				}
				do
				{
					int bytesRead = fileStream.Read(databin, 0, dataSize);
					if (bytesRead == 0)
					{
						break;
					}
					if (bytesRead != 1024)
					{
						for (int i = bytesRead; i < 1024; ++i)
						{
							databin[i] = 0;
						}
					}
					packetNumber += 1;
					if (packetNumber > 255)
					{
						packetNumber -= 256;
					}
					Console.WriteLine(packetNumber);
					invertedPacketNumber = 255 - packetNumber;
					Crc16Ccitt crc16 = new Crc16Ccitt(InitialCrcValue.Zeros);
					CRC = crc16.ComputeChecksumBytes(databin);
					sendYmodemPacket(0x02, packetNumber, invertedPacketNumber, databin, dataSize, CRC, crcSize);
					if (serialPort1.ReadByte() != 0x06)
					{
						this.txtReceive.Dispatcher.BeginInvoke(new Action(() =>
						{
							txtReceive.Text = packetNumber + "-未接收到ACK";
							thread1.Abort();
							serialPort1.Close();
							comNumber.IsEnabled = true;
							openCom.Content = "打开接口";
						}));
						return;
					}
				} while (1024 == dataSize);
				// The byte after the first EOT is read and not checked; the closing block follows
				// the second EOT.
				serialPort1.Write(new byte[] { 0x04 }, 0, 1);//发送EOT		
				Thread.Sleep(50);
				serialPort1.ReadByte();//读取应答码
				serialPort1.Write(new byte[] { 0x04 }, 0, 1);
				Thread.Sleep(50);
				packetNumber = 0x00;//依次写入头、序号、反序号
				invertedPacketNumber = (255 - packetNumber);//序号反码
				databin = new byte[1024];//1024 数据
				CRC = new byte[2];//CRC码
				sendYmodemClosingPacket(0x02, packetNumber, invertedPacketNumber, databin, dataSize, CRC, crcSize);
			}
			catch (TimeoutException)
			{
				this.Dispatcher.BeginInvoke(new Action(() => { txtReceive.Text = "其他错误！"; }));
				return;
			}
			finally
			{
				fileStream.Close();
			}
			this.txtReceive.Dispatcher.BeginInvoke(new Action(() =>
			{
				txtReceive.Text = "烧写成功！";
				threadReceiveSub.Abort();
				thread1.Abort();
				openCom.Content = "打开接口";
				serialPort1.Close();
				comNumber.IsEnabled = true;
			}));
		}

		/// <summary>
		/// Splits one YModem packet across adapter frames. The STX goes alone in YmmTop. Then the
		/// number, inverted number, 1024 data bytes and 2 CRC bytes, 1028 in all, go out as 128
		/// full eight-byte frames plus one remainder frame. With 1028 bytes the remainder is 4:
		/// Ymmdata gets count 4, the four bytes and CR LF, and 13 bytes are written.
		/// </summary>
		private void CANsendYmodemPacket(byte STX, int packetNumber, int invertedPacketNumber, byte[] databin, int dataSize, byte[] CRC, int crcSize)
		{
			Thread.Sleep((50));
			// Input is discarded before each packet, so the ACK check after it sees only what
			// arrives in response to this packet.
			serialPort1.DiscardInBuffer();
			YmmTop[7] = STX;
			serialPort1.Write(YmmTop, 0, YmmTop.Length);
			Thread.Sleep((50));
			// The casts keep only the low eight bits of the number and its inverse.
			byte[] strs = { (byte)packetNumber, (byte)invertedPacketNumber };//序号
			byte[] Data = strs.Concat(databin).ToArray();
			byte[] Data1 = Data.Concat(CRC).ToArray();
			int Yf = Data1.Length / 8;
			int Yy = Data1.Length % 8;
			// Byte 6 is set back to 8 on every call, because a remainder frame leaves a smaller
			// count. With 1028-byte packets the remainder frame writes CR LF at bytes 11–12, so
			// bytes 15–16 keep their values.
			Ymmdata[6] = 0x08;
			for (int i = 0; i < Yf; i++)
			{
				for (int j = 0; j < 8; j++)
				{
					Ymmdata[7 + j] = Data1[i * 8 + j];
				}
				serialPort1.Write(Ymmdata, 0, Ymmdata.Length);
			}
			if (Yy != 0)
			{
				for (int k = 0; k < Yy; k++)
				{
					Ymmdata[7 + k] = Data1[Yf * 8 + k];
				}
				Ymmdata[6] = (byte)Yy;
				Ymmdata[7 + Yy + 0] = 0x0D;
				Ymmdata[7 + Yy + 1] = 0x0A;
				serialPort1.Write(Ymmdata, 0, 9 + Yy);
			}
			Thread.Sleep(100);
		}

		/// <summary>
		/// A raw YModem block in five writes: STX, number, inverted number, dataSize data bytes,
		/// and crcSize CRC bytes high byte first.
		/// </summary>
		private void sendYmodemPacket(byte STX, int packetNumber, int invertedPacketNumber, byte[] databin, int dataSize, byte[] CRC, int crcSize)
		{
			serialPort1.Write(new byte[] { STX }, 0, 1);
			serialPort1.Write(new byte[] { (byte)packetNumber }, 0, 1);
			serialPort1.Write(new byte[] { (byte)invertedPacketNumber }, 0, 1);
			serialPort1.Write(databin, 0, dataSize);
			serialPort1.Write(CRC, 0, crcSize);
		}

		/// <summary>
		/// Builds YModem block 0 in databin: the file name, a NUL, the length as decimal digits, a
		/// NUL, then zeros up to dataSize. For example, fw.bin of 2500 bytes gives "fw.bin\0", then
		/// "2500\0", then zeros. Each char is cast to a byte, keeping the low eight bits of its
		/// UTF-16 unit. The new CRC array is local to this call, so the caller's stays unchanged.
		/// </summary>
		private void sendYmodemInitialPacket(byte STX, int packetNumber, int invertedPacketNumber, byte[] databin, int dataSize, string path, FileStream fileStream, byte[] CRC, int crcSize)
		{
			// GetFileName drops the folder part, so only the bare name is sent.
			string fileName = Path.GetFileName(path);
			string fileLength = fileStream.Length.ToString();//文件
			int fLength = int.Parse(fileLength);//转十进制数
			Console.WriteLine(fLength);
			int i;
			for (i = 0; i < fileName.Length && fileName[i] != '\0'; ++i)
			{
				databin[i] = (byte)fileName[i];
			}
			databin[i] = 0x00;
			int j;
			for (j = 0; j < fileLength.Length && fileLength[j] != '\0'; ++j)
			{
				databin[i + 1 + j] = (byte)fileLength[j];
			}
			databin[i + 1 + j] = 0x00;
			int dex = i + 1 + j + 1;//防止文件名和文件大小打包数据过大
			for (; dex < dataSize; ++dex)
			{
				databin[dex] = 0x00;
			}
			Crc16Ccitt crc16 = new Crc16Ccitt(InitialCrcValue.Zeros);
			CRC = crc16.ComputeChecksumBytes(databin);
			// ComPortMode.UART writes the raw block; any other mode wraps it in adapter frames.
			if (PortMode == ComPortMode.UART)
				sendYmodemPacket(STX, packetNumber, invertedPacketNumber, databin, dataSize, CRC, crcSize);
			else
				CANsendYmodemPacket(STX, packetNumber, invertedPacketNumber, databin, dataSize, CRC, crcSize);
		}

		/// <summary>
		/// Computes the CRC over the zero block passed in and sends it raw or wrapped according to
		/// PortMode, as block 0 is.
		/// </summary>
		private void sendYmodemClosingPacket(byte STX, int packetNumber, int invertedPacketNumber, byte[] databin, int dataSize, byte[] CRC, int crcSize)
		{
			Crc16Ccitt crc16 = new Crc16Ccitt(InitialCrcValue.Zeros);
			CRC = crc16.ComputeChecksumBytes(databin);
			if (PortMode == ComPortMode.UART)
				sendYmodemPacket(STX, packetNumber, invertedPacketNumber, databin, dataSize, CRC, crcSize);
			else
				CANsendYmodemPacket(STX, packetNumber, invertedPacketNumber, databin, dataSize, CRC, crcSize);
		}

		/// <summary>
		/// Rebuilds the port list. It clears the list, rescans WMI so CANstrData includes newly
		/// attached adapters, then lists each name as the constructor does, relabelling adapter
		/// ports as CAN.
		/// </summary>
		public void detectionSerialPort(int port)  //当点开下拉时检测串口
		{
			string[] str = SerialPort.GetPortNames();
			comNumber.Items.Clear();  //清楚原有的
			comNumber.SelectedIndex = port;
			searchDevicesRegistry();
			foreach (string s in str)
			{
				try
				{
					serialPort1 = new SerialPort(s);
					string y = "";
					for (int i = 0; i < CANstrData.Count; i++)
					{
						if (s == CANstrData[i])
						{
							y = s.Replace("COM", "CAN");
							comNumber.Items.Add(y);
							break;
						}
					}
					if (y == "")                                   //没有对应CAN口
					{
						comNumber.Items.Add(s);
					}
				}
				catch (Exception)
				{
					continue;
				}

			}
		}
		/// <summary>
		/// Runs when the port box's drop-down closes. It switches both rate boxes to the lists for
		/// the chosen kind of port and resets their selections to the defaults.
		/// </summary>
		private void COM_CANbpsDownClosed(object sender, EventArgs e) //当点开下拉时
		{
			if (comNumber.Text.IndexOf("CAN") == 0)                                      //映射的是CAN口
			{
				comBuadrate.ItemsSource = COMCANBPSList;
				comBuadrate.SelectedIndex = 13;
				CAN_BPS.ItemsSource = SetCANBPSList;
				CAN_BPS.SelectedIndex = 13;
			}
			else                                                                       //COM口
			{
				comBuadrate.ItemsSource = COMTTLBPSList;
				comBuadrate.SelectedIndex = 11;
				CAN_BPS.ItemsSource = SetTTLBPSList;
				CAN_BPS.SelectedIndex = 12;
			}
		}

		/// <summary>
		/// Wraps the rescan, so a WMI or port enumeration failure shows a message instead of
		/// escaping the handler.
		/// </summary>
		private void comNumber_detectionPort(object sender, EventArgs e)     //当检测串口下拉打开时候
		{
			try
			{
				detectionSerialPort(comNumber.SelectedIndex);
			}
			catch (Exception)
			{
				MessageBox.Show("找不到可用的接口");
				return;
			}
		}
		/// <summary>
		/// Setting e.Handled cancels typed input containing any non-digit. The handler also moves
		/// the highlight to the select group.
		/// </summary>
		private void comBuadrate_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
		{
			XuanZeKuang.BorderBrush = new SolidColorBrush(AppearanceManager.Current.AccentColor);
			SetKuang.BorderBrush = System.Windows.Media.Brushes.LightGray;
			Regex regex = new Regex("[^0-9]+");
			e.Handled = regex.IsMatch(e.Text);
		}
		/// <summary>
		/// Same digit-only filter, without the highlight change.
		/// </summary>
		private void M1Slider_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
		{
			Regex regex = new Regex("[^0-9]+");
			e.Handled = regex.IsMatch(e.Text);
		}
		/// <summary>
		/// Sends rate command 0x12 with the code in byte 5, then brings the host side to the same
		/// rate. In CAN mode the CAN_BPS index + 1 is the code, comBuadrate follows, and
		/// USB_CANSetBps sets the adapter. In UART mode the index itself is the code: 0 asks for
		/// auto-adapt and leaves the port as it is. Codes 1–4 (300 to 2400) are refused without
		/// sending. Higher codes are sent and the port reopens at comBuadrate index code − 1, so
		/// index 12 (115200) selects comBuadrate index 11.
		/// </summary>
		private void SET_BPS_Click(object sender, RoutedEventArgs e)            //设置BPS按键
		{
			byte[] CRC8value = new byte[5];
			SetKuang.BorderBrush = new SolidColorBrush(AppearanceManager.Current.AccentColor);
			XuanZeKuang.BorderBrush = System.Windows.Media.Brushes.LightGray;
			if (serialPort1.IsOpen == true)
			{
				byte[] sendData = { 0x55, 0x12, 0x00, 0x00, 0x00, 0x00, 0x00, 0xAA };
				int BPSComboBox = 13;
				CAN_BPS.Dispatcher.Invoke(new Action(() =>
				{
					BPSComboBox = CAN_BPS.SelectedIndex;
				}));
				if (PortMode == 0x01)                    //USB----CAN模式
				{
					// In CAN mode CAN_BPS has no auto entry, so adding 1 lines its index up with
					// the baudrate codes.
					BPSComboBox = BPSComboBox + 1;
				}
				switch (BPSComboBox)
				{
					case (int)baudrate.AutoBPS:
						sendData[5] = (byte)baudrate.AutoBPS;
						break;
					case (int)baudrate.BANDRATE5K:
						sendData[5] = (byte)baudrate.BANDRATE5K;
						break;
					case (int)baudrate.BANDRATE10K:
						sendData[5] = (byte)baudrate.BANDRATE10K;
						break;
					case (int)baudrate.BANDRATE20K:
						sendData[5] = (byte)baudrate.BANDRATE20K;
						break;
					case (int)baudrate.BANDRATE25K:
						sendData[5] = (byte)baudrate.BANDRATE25K;
						break;
					case (int)baudrate.BANDRATE40K:
						sendData[5] = (byte)baudrate.BANDRATE40K;
						break;
					case (int)baudrate.BANDRATE50K:
						sendData[5] = (byte)baudrate.BANDRATE50K;
						break;
					case (int)baudrate.BANDRATE62_5K:
						sendData[5] = (byte)baudrate.BANDRATE62_5K;
						break;
					case (int)baudrate.BANDRATE80K:
						sendData[5] = (byte)baudrate.BANDRATE80K;
						break;
					case (int)baudrate.BANDRATE100K:
						sendData[5] = (byte)baudrate.BANDRATE100K;
						break;
					case (int)baudrate.BANDRATE125K:
						sendData[5] = (byte)baudrate.BANDRATE125K;
						break;
					case (int)baudrate.BANDRATE200K:
						sendData[5] = (byte)baudrate.BANDRATE200K;
						break;
					case (int)baudrate.BANDRATE250K:
						sendData[5] = (byte)baudrate.BANDRATE250K;
						break;
					case (int)baudrate.BANDRATE400K:
						sendData[5] = (byte)baudrate.BANDRATE400K;
						break;
					case (int)baudrate.BANDRATE500K:
						sendData[5] = (byte)baudrate.BANDRATE500K;
						break;
					case (int)baudrate.BANDRATE800K:
						sendData[5] = (byte)baudrate.BANDRATE800K;
						break;
					case (int)baudrate.BANDRATE1M:
						sendData[5] = (byte)baudrate.BANDRATE1M;
						break;
					default:
						this.Dispatcher.Invoke(new Action(() => { txtReceive.Text = "设置BPS错误！"; }));
						break;
				}
				CRC8value[0] = sendData[1];
				CRC8value[1] = sendData[2];
				CRC8value[2] = sendData[3];
				CRC8value[3] = sendData[4];
				CRC8value[4] = sendData[5];
				sendData[6] = CRC8(CRC8value);
				ByteLength = 0x08;                                                             //波特率设置返回长度（8）
				if (PortMode == 0x01)                    //USB----CAN模式
				{
					// Input is discarded before the write, so the next reply the reader parses
					// belongs to this command.
					serialPort1.DiscardInBuffer();
					serialPort1.Write(sendData, 0, sendData.Length);
					// comBuadrate takes index code − 1, the same rate in COMCANBPSList.
					this.Dispatcher.Invoke(new Action(() => { comBuadrate.SelectedIndex = BPSComboBox - 1; }));
					USB_CANSetBps();
				}
				else
				{
					if (sendData[5] == (byte)baudrate.AutoBPS || sendData[5] > 0x04)
					{
						serialPort1.DiscardInBuffer();

						serialPort1.Write(sendData, 0, sendData.Length);
						if (BPSComboBox == (int)baudrate.AutoBPS)
						{
							this.Dispatcher.Invoke(new Action(() => { txtReceive.Text = "自适应波特率"; }));
						}
						else
						{
							this.Dispatcher.Invoke(new Action(() => { comBuadrate.SelectedIndex = BPSComboBox - 1; }));
							USB_TTLComBps();

						}
					}
					else
					{
						txtReceive.Dispatcher.Invoke(new Action(() =>
						{
							txtReceive.Text = "暂不支持设置为4800以下波特率";
						}));
					}
				}
				// The thick accent outline stays until SavePara_Click or closing the port resets
				// it.
				SaveKuang.StrokeThickness = 3d;
				SaveKuang.Stroke = new SolidColorBrush(AppearanceManager.Current.AccentColor);
				txtReceive.Dispatcher.Invoke(new Action(() =>
				{
					txtReceive.Text = sendData[0].ToString("X2") + " " + sendData[1].ToString("X2") + " " + sendData[2].ToString("X2") + " " + sendData[3].ToString("X2") + " " + sendData[4].ToString("X2") + " " + sendData[5].ToString("X2") + " " + sendData[6].ToString("X2") + " " + sendData[7].ToString("X2");
				}));
			}
			else
			{
				FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("请先打开接口！", "警告", MessageBoxButton.OK);
			}
		}
		private void CAN_ComID_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
		{
			XuanZeKuang.BorderBrush = new SolidColorBrush(AppearanceManager.Current.AccentColor);
			SetKuang.BorderBrush = System.Windows.Media.Brushes.LightGray;
			Regex regex = new Regex("[^0-9]+");
			e.Handled = regex.IsMatch(e.Text);
		}
		/// <summary>
		/// Highlights the set group and dims the select group. The constructor registers it for the
		/// frequency, ID and rate controls.
		/// </summary>
		private void M1Slider_ButtonDown(object sender, MouseButtonEventArgs e)
		{
			SetKuang.BorderBrush = new SolidColorBrush(AppearanceManager.Current.AccentColor);
			XuanZeKuang.BorderBrush = System.Windows.Media.Brushes.LightGray;
		}
		private void comNumber_ButtonDown(object sender, MouseButtonEventArgs e)
		{
			XuanZeKuang.BorderBrush = new SolidColorBrush(AppearanceManager.Current.AccentColor);
			SetKuang.BorderBrush = System.Windows.Media.Brushes.LightGray;
		}
		
		/// <summary>
		/// Command 0x19 with a signed offset in bytes 4–5, big-endian two's complement: -100
		/// becomes FF 9C. Values beyond ±500 are rejected before sending, and the reply is handled
		/// in reader state 8.
		/// </summary>
		private void OffsetDisSet_Click(object sender, RoutedEventArgs e)
		{
			byte[] sendData = { 0x55, 0x19, 0x00, 0x00, 0x00, 0xE8, 0x11, 0xAA };
			byte[] CRC8value = new byte[5];
			SetKuang.BorderBrush = new SolidColorBrush(AppearanceManager.Current.AccentColor);
			XuanZeKuang.BorderBrush = System.Windows.Media.Brushes.LightGray;
			if (serialPort1.IsOpen == true)
			{
				short TextBoxDis = 0x00;
				try
				{
					OffsetDisSlider.Dispatcher.Invoke(new Action(() =>
					{
						TextBoxDis = short.Parse(OffsetDisSlider.Text);
					}));
				}
				catch (Exception ex)
				{
					FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("偏移距离：" + ex.Message, "警告", MessageBoxButton.OK);
					OffsetDisSlider.Text = "0";
					return;
				}
				if ((Math.Abs(TextBoxDis) > 500))              //偏移设备超过500mm或超过-500mm出错
				{
					FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("偏移距离设置超出范围[-500 -- +500]mm", "警告", MessageBoxButton.OK);
					return;
				}
				sendData[4] = (byte)(TextBoxDis >> 8);
				sendData[5] = (byte)TextBoxDis;
				CRC8value[0] = sendData[1];
				CRC8value[1] = sendData[2];
				CRC8value[2] = sendData[3];
				CRC8value[3] = sendData[4];
				CRC8value[4] = sendData[5];
				sendData[6] = CRC8(CRC8value);
				ByteLength = 0x08;
				serialPort1.Write(sendData, 0, sendData.Length);
				SaveKuang.StrokeThickness = 3d;
				SaveKuang.Stroke = new SolidColorBrush(AppearanceManager.Current.AccentColor);
				txtReceive.Dispatcher.Invoke(new Action(() =>
				{
					txtReceive.Text = sendData[0].ToString("X2") + " " + sendData[1].ToString("X2") + " " + sendData[2].ToString("X2") + " " + sendData[3].ToString("X2") + " " + sendData[4].ToString("X2") + " " + sendData[5].ToString("X2") + " " + sendData[6].ToString("X2") + " " + sendData[7].ToString("X2");
				}));
			}
			else
			{
				FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("请先打开接口！", "警告", MessageBoxButton.OK);
			}
		}
		/// <summary>
		/// Allows digits and minus signs only. short.Parse still rejects text such as "5-", and the
		/// set handler then resets the box to 0.
		/// </summary>
		private void OffsetDisSlider_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
		{
			Regex regex = new Regex("[^0-9\\-]+");
			e.Handled = regex.IsMatch(e.Text);
		}
	}
}
