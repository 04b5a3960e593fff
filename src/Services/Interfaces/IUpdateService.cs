/*
 * Contract to get the current version and to check for, download and install application updates.
 */
using System.Threading.Tasks;

namespace BelviLin.Services.Interfaces
{
    public interface IUpdateService
    {
        string DownloadFilepath { get; }

        string GetCurrentVersion();
        Task CheckForUpdatesAsync(bool forceReload = false);
        Task<bool> DownloadUpdate();
        void InstallUpdate();
    }
}
