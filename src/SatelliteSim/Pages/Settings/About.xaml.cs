/*
 * Settings page control for the about information; clicking its button passes a fixed web address
 * to Process.Start so the system opens it.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace SatelliteSim.Pages.Settings
{
    /// <summary>
    /// About.xaml 的交互逻辑
    /// </summary>
    public partial class About : System.Windows.Controls.UserControl
    {
        public About()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.vendor-homepage.example");
        }
    }
}
