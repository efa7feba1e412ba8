/*
 * Configures application startup so the app keeps running until shutdown is requested explicitly,
 * and holds one app-wide static flag.
 */
using System.Windows;

namespace SatelliteSim
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {

        protected override void OnStartup(StartupEventArgs e)
        {
            // Closing windows no longer ends the app on its own.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }


        public static bool pro=false;

    }
}
