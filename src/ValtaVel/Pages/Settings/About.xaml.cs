using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace ValtaVel.Pages.Settings
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : UserControl
    {
        /// <summary>
        /// Creates settings page.
        /// </summary>
        public About()
        {
            // Loads the layout from About.xaml; named elements stay null until this runs.
            InitializeComponent();  
         
        }
       
    }
}
