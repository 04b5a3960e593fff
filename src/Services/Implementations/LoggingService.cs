using BelviLin.Services.Interfaces;
using System;
using System.Diagnostics;
using System.IO;

namespace BelviLin.Services.Implementations;

public class LoggingService : ILoggingService
{
    private readonly string _logFolder;
    private readonly string _logFilePath;
    private readonly object _logLockObj = new();

    public LoggingService(string logFolder)
    {
        _logFolder = logFolder;
        _logFilePath = Path.Combine(logFolder, "Log.txt");
    }

    /// <summary>
    /// Appends one time-stamped line; it is called from catch blocks on any thread, so a failed
    /// write is dropped rather than thrown.
    /// </summary>
    public void Log(string message)
    {
        try
        {
            lock (_logLockObj)
            {
                Directory.CreateDirectory(_logFolder);
                File.AppendAllText(_logFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // ignored
        }
    }

    public void ShowLogs()
    {
        Directory.CreateDirectory(_logFolder);
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = "\"" + _logFolder + "\"",
            UseShellExecute = true
        });
    }
}
