using System.Collections.Generic;
using System.Windows.Media;
using FirstFloor.ModernUI.Presentation;

namespace SatelliteSim.Pages.Settings
{
    /// <summary>
    /// Appearance.xaml 的数据：可选的主题色和当前主题色
    /// </summary>
    public class AppearanceViewModel
    {
        // The first entry is the fallback MainWindow uses when AccentColors.ini has no colour.
        public List<Color> AccentColors { get; } = new List<Color>
        {
            Color.FromRgb(162, 0, 37),
            Colors.DarkOrange,
            Colors.ForestGreen,
            Colors.Teal,
            Colors.RoyalBlue,
            Colors.Purple,
            Colors.SlateGray,
        };

        public Color SelectedAccentColor
        {
            get { return AppearanceManager.Current.AccentColor; }
            set { AppearanceManager.Current.AccentColor = value; }
        }
    }
}
