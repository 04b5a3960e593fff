/*
 * Update-check states; the zero default means remote status is unknown.
 */
namespace BelviLin.Models
{
    public enum UpdateStatus
    {
        RemoteStatusUnknown = 0,
        AppIsUpToDate = 1,
        UpdateAvailable = 2
    }
}
