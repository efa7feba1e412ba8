// Stand-in for FirstFloor.ModernUI's AppearanceManager (ModernUI.WPF is not served here): holds
// the accent colour and the theme; there is only the light theme.
using System;
using System.Windows.Media;

namespace FirstFloor.ModernUI.Presentation
{
    public class AppearanceManager
    {
        public static readonly Uri LightThemeSource = new Uri("Light", UriKind.Relative);

        public static AppearanceManager Current { get; } = new AppearanceManager();

        public Color AccentColor { get; set; }

        public Uri ThemeSource { get; } = LightThemeSource;
    }
}
