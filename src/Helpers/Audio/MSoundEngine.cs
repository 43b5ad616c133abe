/*
 * Plays sound clips on the configured output device and keeps three observable lists in step. Play
 * puts a clip into Preparing, whether it is called directly or from the queue; once the device is
 * open the clip moves to CurrentlyPlaying, and it leaves the lists when its run ends. The running
 * map holds one cancellation source per active clip, and Reset cancels them all. Failures are
 * stored in LastFailure, which raises PropertyChanged. When any run ends, the next queued clip
 * starts if nothing else is active.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using Calsara.Localization;
using Calsara.Models;

namespace Calsara.Helpers.Audio;

/// <summary>
/// Plays clips on the configured output device. Call it on the UI thread: the collections are
/// bound by the views, and playback continues on the caller's context.
/// </summary>
public sealed class MSoundEngine(ConfigManager config) : ISoundEngine
{
    private readonly Dictionary<SoundClip, CancellationTokenSource> running = [];
    private PlaybackFailure? lastFailure;

    public ObservableCollection<SoundClip> CurrentlyPlaying { get; } = [];
    public ObservableCollection<SoundClip> Preparing { get; } = [];
    public ObservableCollection<SoundClip> Queued { get; } = [];

    public PlaybackFailure? LastFailure
    {
        get => lastFailure;
        private set { lastFailure = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LastFailure))); }
    }

    /// <summary>
    /// Queued clips are not counted here, so StartNextQueued can still start one while others wait.
    /// </summary>
    public bool HasActivity => CurrentlyPlaying.Count > 0 || Preparing.Count > 0;

    /// <summary>The call link needs the virtual call device; without one there is no link.</summary>
    public bool CallAudioActive => false;
    public double CallMicrophoneLevel => 0;
    public bool CallAudioClipping => false;

    public event PropertyChangedEventHandler? PropertyChanged;

    public IReadOnlyList<string> GetOutputDevices() => AudioOutput.Devices;

    public void Play(SoundClip clip)
    {
        // A clip that is already preparing or playing is ignored, so pressing it twice does not
        // start a second copy.
        if (running.ContainsKey(clip))
            return;
        var cancel = new CancellationTokenSource();
        running[clip] = cancel;
        Preparing.Add(clip);
        // Not awaited: RunAsync catches its own expected exceptions and does its cleanup in
        // finally.
        _ = RunAsync(clip, cancel);
    }

    private async Task RunAsync(SoundClip clip, CancellationTokenSource cancel)
    {
        try
        {
            if (!File.Exists(clip.AudioFilePath))
            {
                Fail("FileMissing", clip);
                return;
            }
            // An empty configured name means the default device.
            string device = string.IsNullOrEmpty(config.Config.OutputDeviceName) ? AudioOutput.DefaultDevice : config.Config.OutputDeviceName;
            if (!GetOutputDevices().Contains(device))
            {
                // Unlike Fail, this message is formatted with the device name rather than the clip
                // name.
                LastFailure = new PlaybackFailure(Localizer.Instance.Format("MissingDeviceString", device), clip);
                return;
            }
            string path = clip.AudioFilePath;
            // The file is opened on the thread pool. The await resumes on the caller's context, so
            // the list changes below stay on the UI thread when Play was called there.
            var length = await Task.Run(() => AudioOutput.Open(path, device), cancel.Token);
            // Reset may have cancelled the run while the file was opening. Returning here leaves
            // cleanup to finally and never moves the clip to CurrentlyPlaying.
            if (cancel.IsCancellationRequested) return;
            Preparing.Remove(clip);
            CurrentlyPlaying.Add(clip);
            await AudioOutput.PlayAsync(length, cancel.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException or UnauthorizedAccessException)
        {
            Trace.TraceWarning("Playback failed: {0}", ex.GetType().Name);
            Fail("PlaybackFailed", clip);
        }
        finally
        {
            // After Reset the map no longer holds this source, so a run that ends late does not
            // touch the lists Reset already cleared. If the same clip was started again, the entry
            // belongs to the newer run and is left in place.
            if (running.TryGetValue(clip, out var current) && current == cancel)
            {
                running.Remove(clip);
                Preparing.Remove(clip);
                CurrentlyPlaying.Remove(clip);
            }
            cancel.Dispose();
            // Runs on every exit path, including failures and cancellations, so the queue keeps
            // advancing.
            StartNextQueued();
        }
    }

    private void Fail(string key, SoundClip clip) => LastFailure = new PlaybackFailure(Localizer.Instance.Format(key, clip.Name), clip);

    public void Enqueue(SoundClip clip)
    {
        Queued.Add(clip);
        StartNextQueued();
    }

    /// <summary>Queued clips start one after another once nothing plays.</summary>
    private void StartNextQueued()
    {
        // Example: with one clip playing and two queued, nothing starts. When that clip ends, its
        // finally calls this method; the first queued clip moves to Preparing, and HasActivity
        // then holds back the second.
        if (HasActivity || Queued.Count == 0)
            return;
        var next = Queued[0];
        Queued.RemoveAt(0);
        Play(next);
    }

    public void RemoveFromQueue(SoundClip clip) => Queued.Remove(clip);

    public void Reset()
    {
        Queued.Clear();
        // Clearing the map right after cancelling means the cancelled runs' finally blocks find no
        // entry for themselves and skip their own list cleanup.
        foreach (var cancel in running.Values) cancel.Cancel();
        running.Clear();
        Preparing.Clear();
        CurrentlyPlaying.Clear();
    }

    public void DismissFailure() => LastFailure = null;

    /// <summary>What the diagnostic report says of the call.</summary>
    public string GetCallDiagnostic(BlackHoleSetup? callDevice, CallForwarding? forwarding) =>
        Localizer.Instance["SetupComponentTitle"] + ": " +
        Localizer.Instance[callDevice?.IsInstalled == true ? "CallDriverReady" : "CallDriverMissing"] + Environment.NewLine +
        CallForwarding.StatusFor(CallForwarding.StateFor(config.Config, CallAudioActive, forwarding), config.Config);
}
