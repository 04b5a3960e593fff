/*
 * Holds the running and remote release versions, the comparison result and a dev-machine flag.
 */
namespace BelviLin.Models;

public class AppVersionInfo
{
    public ReleaseVersionInfo CurrentVersion { get; set; }
    public ReleaseVersionInfo RemoteVersion { get; set; }
    public UpdateStatus UpdateStatus { get; set; }
    public bool IsDevMachine { get; set; } = true;
}
