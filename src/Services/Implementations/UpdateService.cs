/*
 * Checks a download endpoint for a newer release, asks the user about it, downloads the installer
 * and launches it. CheckForUpdatesAsync builds and caches an AppVersionInfo by comparing the
 * running assembly version with the remote one. It shows an alert window only when an update
 * exists and the machine is not a dev machine. DownloadUpdate reads that cached info, so it must
 * run after a check that found a remote version. It also sets DownloadFilepath, which
 * InstallUpdate then hands to the Windows installer.
 */
using BelviLin.Models;
using BelviLin.Services.Interfaces;
using BelviLin.UI.Windows;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Diagnostics.Contracts;
using UpdateStatus = BelviLin.Models.UpdateStatus;

namespace BelviLin.Services.Implementations;

public class UpdateService : IUpdateService
{
    private ILoggingService _loggingService;
    public const string ProductUri = "pelsalor-lab";
    public const string Category = "release";
    private const string _downloadBaseUrl = "https://downloads.example/fetch/";
    public const string _errorReportBaseUrl = "https://downloads.example/report/";

    /// <summary>
    /// Cache of the last comparison; it is replaced only when a comparison finishes without
    /// throwing.
    /// </summary>
    private AppVersionInfo _versionInfo;

    public UpdateService(ILoggingService loggingService)
    {
        _loggingService = loggingService;
    }

    #region Startup Util Methods
    private static Assembly _currentAssembly => Assembly.GetExecutingAssembly();

    /// <summary>
    /// Both names fall back to fixed strings when the assembly has no matching attribute.
    /// </summary>
    public static string CompanyName => _currentAssembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false).FirstOrDefault() is not AssemblyCompanyAttribute attribute ? "Jalsavo Instruments Ltd." : attribute.Company;

    public static string ProductName => _currentAssembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false).FirstOrDefault() is not AssemblyProductAttribute attribute ? "Jalsavo PELSALOR Lab" : attribute.Product;
    #endregion

    #region Updates Methods
    /// <summary>
    /// Returns the cached result unless forceReload is set. Version strings must start with at
    /// least three numeric dot parts, or the split or Convert.ToInt32 throws, and
    /// CheckForUpdatesAsync catches that. A null remote leaves the status RemoteStatusUnknown and
    /// RemoteVersion null.
    /// </summary>
    private async Task<AppVersionInfo?> GetVersionInformationAsync(bool forceReload = false)
    {
        if (!forceReload && _versionInfo != null)
            return _versionInfo;

        var remoteVersion = await GetRemoteVersion();
        var currentVersion = GetCurrentVersion();
        var currentFirstIndex = currentVersion.Split('+')[0];

        var currentCode = currentVersion.Split('+').Length > 1 ? currentVersion.Split('+')[1] : null;

        var currentVersionSplit = currentFirstIndex.Split('.');
        // IsDevMachine compares the text parts, so only "0.0.0" style versions such as the
        // "+devmachine" fallback set it.
        var versionInfo = new AppVersionInfo
        {
            CurrentVersion = new ReleaseVersionInfo { Version = currentVersion },
            UpdateStatus = UpdateStatus.RemoteStatusUnknown,
            IsDevMachine = (currentVersionSplit[0] == "0" && currentVersionSplit[1] == "0" && currentVersionSplit[2] == "0")
        };

        if (remoteVersion is not null)
        {
            var remoteFirstIndex = remoteVersion.Version.Split('+')[0];
            
            var remoteCode = remoteVersion.Version.Split('+').Length > 1 ? remoteVersion.Version.Split('+')[1] : null;

            var remoteVersionSplit = remoteFirstIndex.Split('.');
            var remoteVersionMajor = Convert.ToInt32(remoteVersionSplit[0], CultureInfo.InvariantCulture);
            var remoteVersionMinor = Convert.ToInt32(remoteVersionSplit[1], CultureInfo.InvariantCulture);
            var remoteVersionBuild = Convert.ToInt32(remoteVersionSplit[2], CultureInfo.InvariantCulture);
            var currentVersionMajor = Convert.ToInt32(currentVersionSplit[0], CultureInfo.InvariantCulture);
            var currentVersionMinor = Convert.ToInt32(currentVersionSplit[1], CultureInfo.InvariantCulture);
            var currentVersionBuild = Convert.ToInt32(currentVersionSplit[2], CultureInfo.InvariantCulture);

            // Compares major, then minor, then build, as numbers: current 1.4.2 against remote
            // 1.5.0 needs an update, and 1.10.0 counts as newer than 1.9.9.
            bool isUpdateRequired = remoteVersionMajor > currentVersionMajor ||
                                    (remoteVersionMajor == currentVersionMajor && remoteVersionMinor > currentVersionMinor) ||
                                    (remoteVersionMajor == currentVersionMajor && remoteVersionMinor == currentVersionMinor && remoteVersionBuild > currentVersionBuild);

            bool allVersionsMatch = remoteVersionMajor == currentVersionMajor &&
                remoteVersionMinor == currentVersionMinor &&
                remoteVersionBuild == currentVersionBuild;


            // Equal numbers still need an update when the running build has a '+' suffix that
            // differs from the remote one, such as "1.5.0+abc" against "1.5.0+def"; a running
            // version with no suffix never triggers this.
            isUpdateRequired |= (allVersionsMatch && currentCode is not null && currentCode != remoteCode);
            versionInfo.RemoteVersion = remoteVersion;
            versionInfo.UpdateStatus = isUpdateRequired ? UpdateStatus.UpdateAvailable : UpdateStatus.AppIsUpToDate;
        }

        _versionInfo = versionInfo;

        return _versionInfo;
    }

    public string GetCurrentVersion()
    {
        var version = _currentAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
               ?? _currentAssembly.GetName().Version?.ToString()
               ?? "0.0.0";

        // The bare zero version gets a suffix so that later splitting on '+' behaves the same as
        // for real builds.
        if (version == "0.0.0")
            version = "0.0.0+devmachine";

        var splitVersions = version.Split('+');
        var versionParts = splitVersions.First().Split('.');

        version = $"{versionParts[0]}.{versionParts[1]}.{versionParts[2]}";

        if (splitVersions.Length > 1)
        {
            version += $"+{splitVersions[1]}";
        }

        return version;
    }
    private async Task<ReleaseVersionInfo?> GetRemoteVersion()
    {
        // If the category begins with a # then updates are disabled for this machine
        if (Category.StartsWith("#"))
            return null; // Updates Disabled on this Machine

        try
        {
            using var httpClient = new HttpClient();

            // Create hash
            var code = $"ril-{ProductUri}-{Category}-latest-lir";
            var hash = string.IsNullOrEmpty(code) ? string.Empty : BitConverter.ToString(SHA256.HashData(Encoding.UTF8.GetBytes(code))).Replace("-", string.Empty);

            // Create url to file in cloud
            var downloadFileUrl = $"{_downloadBaseUrl}?product={ProductUri}&category={Category}&version=latest&code={hash}";

            // GetStringAsync throws on a non-success status, and this catch turns that into null,
            // as it does network and JSON failures.
            var fileString = await httpClient.GetStringAsync(downloadFileUrl);
            return JsonConvert.DeserializeObject<ReleaseVersionInfo>(fileString);
        }
        catch
        {
            return null;
        }
    }
    /// <summary>
    /// Failures, including version parsing, are logged and not rethrown, so a startup caller can
    /// await this without a handler.
    /// </summary>
    public async Task CheckForUpdatesAsync(bool forceReload = false)
    {
        try
        {
            _loggingService.Log("ProductUrl: " + ProductUri);
            _loggingService.Log("Category: " + Category);
            _loggingService.Log("DownloadBaseUrl " + _downloadBaseUrl);

            var versionInfo = await GetVersionInformationAsync(forceReload);
            _loggingService.Log("VersionInfo");
            _loggingService.Log("CurrentVersion: " + versionInfo.CurrentVersion.Version);
            _loggingService.Log("RemoteVersion: " + versionInfo.RemoteVersion?.Version);
            _loggingService.Log($"IsDevMachine: {versionInfo.IsDevMachine}");
            _loggingService.Log($"UpdateStatus: {versionInfo.UpdateStatus}");

            if (versionInfo is not null
                && versionInfo.UpdateStatus == UpdateStatus.UpdateAvailable && versionInfo.IsDevMachine == false)
            {
                // Any alert window still open is closed first, so only one modal alert shows at a
                // time.
                if (Application.OpenForms.OfType<UpdateAlertWindow>().Any())
                {
                    Application.OpenForms.OfType<UpdateAlertWindow>().ToList().ForEach(e => e.Close());
                }
                new UpdateAlertWindow(versionInfo).ShowDialog();
            }
        }
        catch (Exception ex)
        {
            _loggingService.Log("Update check failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Saves to the user's Downloads folder and asks for a folder only when that one does not
    /// exist. Cancelling or picking a missing folder returns false before any download.
    /// </summary>
    public async Task<bool> DownloadUpdate()
    {
        var destinationFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // The remote version, '+' suffix included, forms the file name, for example prefix plus
        // "1.5.0+def".
        var destinationFileName = "PELSALOR-Lab-" + _versionInfo.RemoteVersion.Version;
        if (!Directory.Exists(destinationFolder))
        {
            var dialog = new FolderBrowserDialog
            {
                RootFolder = Environment.SpecialFolder.UserProfile
            };

            if (dialog.ShowDialog() != DialogResult.OK || !Directory.Exists(dialog.SelectedPath))
            {
                return false;
            }

            destinationFolder = dialog.SelectedPath;
        }

        var downloadService = new DownloadService();
        var statusCode = await downloadService.Download(ProductUri, _versionInfo.RemoteVersion.Category, _versionInfo.RemoteVersion.Version, "msi", destinationFolder, destinationFileName);

        // Only 200 counts as success; other 2xx codes return false.
        var downloadSucceeded = statusCode == HttpStatusCode.OK;

        // Set whether or not the download succeeded, so it names the path that was attempted.
        DownloadFilepath = Path.Combine(destinationFolder, destinationFileName + ".msi");

        return downloadSucceeded;
    }

    /// <summary>
    /// Launches msiexec on the downloaded package and does not wait for it. If Process.Start
    /// throws, Explorer opens with the package selected so the user can install it by hand.
    /// </summary>
    public void InstallUpdate()
    {
        try
        {
            // Attempt to install MSI
            Process.Start(new ProcessStartInfo
            {
                FileName = "msiexec",
                Arguments = "/i \"" + DownloadFilepath + "\"",
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
            // Failed to find MSI installer; open explorer to show install package
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "/select,\"" + DownloadFilepath + "\"",
                UseShellExecute = true
            });
        }
    }

    /// <summary>
    /// Filled by DownloadUpdate; InstallUpdate passes it on quoted, so paths with spaces survive.
    /// </summary>
    public string DownloadFilepath { get; set; }
    #endregion
}
