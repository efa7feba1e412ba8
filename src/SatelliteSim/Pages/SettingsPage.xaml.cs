/*
 * Settings page host control whose constructor only loads its XAML-defined content.
 */
using System.Windows.Controls;
using FirstFloor.ModernUI.Presentation;

namespace SatelliteSim.Pages
{
    /// <summary>
    /// Interaction logic for SettingsPage.xaml
    /// </summary>
    public partial class SettingsPage : UserControl
    {
        public SettingsPage()
        {
            InitializeComponent();
        }
    }
}
