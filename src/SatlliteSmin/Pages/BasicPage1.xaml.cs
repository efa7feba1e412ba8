/*
 * User control page that only loads the content declared in its XAML; it has no code-behind logic.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SatlliteSmin.Pages
{
    /// <summary>
    /// Interaction logic for BasicPage1.xaml
    /// </summary>
    public partial class BasicPage1 : UserControl
    {

        public BasicPage1 ()
        {
            InitializeComponent();
        }
    }

}
