/*
 * Contract for recording log messages and displaying the collected logs.
 */
namespace BelviLin.Services.Interfaces
{
    public interface ILoggingService
    {
        void Log(string message);
        void ShowLogs();
    }
}
