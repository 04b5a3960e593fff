/*
 * Plays short WAV cues from a Sounds folder under the application base directory through one
 * lazily created shared instance. Each public cue method names a file and defers to
 * PlaySoundAsync. That method runs a synchronous player on the thread pool, so the returned task
 * finishes only when the sound has ended. A missing or unreadable file is logged and the task
 * still completes normally. Setting DisableSounds skips playback for later calls.
 */
using BelviLin.Services.Interfaces;
using NAudio.CoreAudioApi;
using System;
using System.IO;
using System.Media;
using System.Threading.Tasks;

namespace BelviLin.Services.Implementations;

public class SoundBoardService
{
    private readonly string _soundDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Sounds");
    /// <summary>
    /// Static, so it is resolved once when the type is first used, before the instance exists.
    /// </summary>
    private static ILoggingService _loggingService = ServiceProvider.GetService<ILoggingService>();
    public bool DisableSounds = false;
    // Singleton pattern setup
    private static readonly Lazy<SoundBoardService> _instance = new(() => new SoundBoardService());

    public static SoundBoardService Instance => _instance.Value;

    /// <summary>
    /// Looked up once, when the singleton is constructed, from the default console render endpoint.
    /// </summary>
    public MMDevice AudioPlaybackDevice { get; } = new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);

    private async Task PlaySoundAsync(string fileName)
    {
        // Checked only when a call starts, so a sound already playing is not stopped.
        if (DisableSounds)
            return;

        var path = Path.Combine(_soundDirectory, fileName);

        await Task.Run(() =>
        {
            try
            {
                // For WAV
                using var audioFile = new SoundPlayer(path);
                // PlaySync blocks this worker thread until the end, which makes awaiting the task
                // mean the sound has finished.
                audioFile.PlaySync();
            }
            catch (Exception ex)
            {
                _loggingService.Log("Failed to play sound: " + ex.Message);
            }
        }).ConfigureAwait(false);
    }

    public Task MeasurementComplete()
    {
        return PlaySoundAsync("MeasurementComplete.wav");
    }

    public Task SampleComplete()
    {
        return PlaySoundAsync("SampleComplete.wav");
    }

    public Task Startup()
    {
        return PlaySoundAsync("Startup.wav");
    }

    public Task ButtonPress()
    {
        return PlaySoundAsync("ButtonPress.wav");
    }
}
