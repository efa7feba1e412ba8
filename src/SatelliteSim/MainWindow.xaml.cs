/*
 * Main window that applies a saved accent colour when built and, on closing, releases the serial
 * port, stops the orbit instance and ends the process.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FirstFloor.ModernUI.Windows.Controls;
using FirstFloor.ModernUI.Presentation;

using SatelliteSim.Pages.ListenPages;

namespace SatelliteSim
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : ModernWindow
    {
        public MainWindow ()
        {
            InitializeComponent();
            try
            {
                // OpenOrCreate makes an empty file when none exists, so a missing, empty or
                // unparsable first line ends in the fallback colour below.
                FileStream fs = new FileStream("AccentColors.ini", FileMode.OpenOrCreate);
                StreamReader sr = new StreamReader(fs);
                string s = sr.ReadLine();
                sr.Close();
                fs.Close();
                // Accepts hex or named colours, such as "#FFA20025" or "Red".
                Color c = (Color)ColorConverter.ConvertFromString(s);
                AppearanceManager.Current.AccentColor = c;
            }
            catch 
            {
                AppearanceManager.Current.AccentColor = Color.FromRgb(162,0,37);
            }
        }

        /// <summary>
        /// 程序关闭
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ModernWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {           
            if (Orbit.serialPort1.IsOpen)//如果串口打开则关闭
            {
                Orbit.serialPort1.Close();
            }
            Orbit.instance.stop();
            // Needed because the explicit shutdown mode keeps the process alive after the last
            // window closes.
            System.Environment.Exit(0);
        }
    }
}
