using System.Windows;
using BelviLin.Services;
using BelviLin.UI.Windows;

namespace BelviLin
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Services are configured before MainWindow is first touched, since its static and
        /// instance fields resolve them.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ServiceProvider.ConfigureServices();

            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            mainWindow.Show();
        }
    }
}
