/*
 * Offers a newly found version to the user, downloads it through the update service, and then lets
 * them start the installer. The download and launch buttons take turns being visible, so each step
 * is reachable only after the step before it.
 */
using BelviLin.Models;
using BelviLin.Services;
using BelviLin.Services.Implementations;
using BelviLin.Services.Interfaces;
using System;
using System.Windows;

namespace BelviLin.UI.Windows
{
    /// <summary>
    /// Interaction logic for UpdateAlertWindow.xaml
    /// </summary>
    public partial class UpdateAlertWindow : Window
    {
        /// <summary>
        /// Both services are taken from the static provider when the window is built, so its
        /// services must already be configured before this window is created.
        /// </summary>
        private readonly IUpdateService _updateService = ServiceProvider.GetService<IUpdateService>();
        private readonly IMessageBoxService _messageBoxService = ServiceProvider.GetService<IMessageBoxService>();

        public UpdateAlertWindow(AppVersionInfo versionInfo)
        {
            InitializeComponent();
            BtnDownload.Visibility = Visibility.Visible;
            BtnLaunchInstaller.Visibility = Visibility.Collapsed;
            // Only the remote version is shown from the given info.
            TxBxDescription.Text = $"New update available!{Environment.NewLine}{versionInfo.RemoteVersion.Version}";
        }

        private async void Btn_Download_Click(object sender, EventArgs e)
        {
            // An indeterminate bar shows activity while the awaited download runs, since no
            // percentage is reported.
            PrgBrDownloadProgress.IsIndeterminate = true;
            bool success = await _updateService.DownloadUpdate();
            PrgBrDownloadProgress.IsIndeterminate = false;
            if (success)
            {
                TxBxDescription.Text += $"{Environment.NewLine}Download has completed!";
                TxBxDescription.Text += $"{Environment.NewLine}File downloaded to {_updateService.DownloadFilepath}";
                BtnDownload.Visibility = Visibility.Collapsed;
                BtnLaunchInstaller.Visibility = Visibility.Visible;
                PrgBrDownloadProgress.Value = 100;
            }
            else
            {
                // On failure the download button stays visible and the bar resets to 0, so the
                // user can retry.
                TxBxDescription.Text += $"{Environment.NewLine}Download has failed!";
                BtnDownload.Visibility = Visibility.Visible;
                BtnLaunchInstaller.Visibility = Visibility.Collapsed;
                PrgBrDownloadProgress.Value = 0;
            }
        }

        private void Btn_Launch_Installer_Click(object sender, EventArgs e)
        {
            var dltResult = _messageBoxService.Show("Are you sure you want to run the installer now?", "Info",
                System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.None);
            // Anything but Yes leaves the window open with nothing installed.
            if (dltResult != System.Windows.Forms.DialogResult.Yes) return;
            _updateService.InstallUpdate();
            // The app is closed only after InstallUpdate has been called.
            AppService.Instance.CloseApp(true);
        }
    }
}
