// Stand-in for FirstFloor.ModernUI's ModernWindow (ModernUI.WPF is not served here): a plain
// Window.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://firstfloorsoftware.com/ModernUI", "FirstFloor.ModernUI.Windows.Controls")]

namespace FirstFloor.ModernUI.Windows.Controls
{
    public class ModernWindow : Window
    {
    }
}
