/*
 * Tests for the sound engine taken from the service container. A single clip moves from Preparing
 * to CurrentlyPlaying and stops on its own, queued clips play one after another, and Reset clears
 * everything. Missing files, audio that does not decode, and an output device that cannot be found
 * each end as a LastFailure naming the clip. Playback runs asynchronously, so the tests wait on
 * engine state with Until.
 */
using Avalonia.Headless.XUnit;
using Calsara.Helpers;
using Calsara.Localization;
using static Calsara.Tests.TestSupport;

namespace Calsara.Tests;

public class EngineTests
{
    [AvaloniaFact]
    public async Task AClipPreparesPlaysAndEndsByItself()
    {
        string storage = FreshStorage();
        var clip = AddClip("Short", Wav(storage, 0.3));
        var engine = Get<ISoundEngine>();
        engine.Play(clip);
        // Play returns before audio starts, and the clip is first listed as preparing.
        Assert.Equal([clip], engine.Preparing);
        await Until(() => engine.CurrentlyPlaying.Contains(clip));
        Assert.Empty(engine.Preparing);
        await Until(() => !engine.HasActivity);
        Assert.Null(engine.LastFailure);
    }

    [AvaloniaFact]
    public async Task QueuedClipsPlayInTurnAndResetStopsEverything()
    {
        string storage = FreshStorage();
        var first = AddClip("First", Wav(storage, 0.3, "a.wav", 1));
        var second = AddClip("Second", Wav(storage, 5, "b.wav", 2));
        var third = AddClip("Third", Wav(storage, 5, "c.wav", 3));
        var engine = Get<ISoundEngine>();
        engine.Enqueue(first);
        engine.Enqueue(second);
        engine.Enqueue(third);
        // The first enqueued clip starts at once, so only the other two are listed as queued.
        Assert.Equal([second, third], engine.Queued);
        await Until(() => engine.CurrentlyPlaying.Contains(second));
        Assert.Equal([third], engine.Queued);
        // The third clip is removed and queued again; Reset then clears playback and queue
        // together, and the short delay checks that nothing starts afterwards.
        engine.RemoveFromQueue(third);
        engine.Enqueue(third);
        engine.Reset();
        Assert.False(engine.HasActivity);
        Assert.Empty(engine.Queued);
        await Task.Delay(100);
        Assert.False(engine.HasActivity);
    }

    [AvaloniaFact]
    public async Task MissingFilesDevicesAndUndecodableAudioFail()
    {
        string storage = FreshStorage();
        var engine = Get<ISoundEngine>();
        var gone = AddClip("Gone", Wav(storage, 0.2, "a.wav", 1));
        File.Delete(gone.AudioFilePath);
        engine.Play(gone);
        await Until(() => engine.LastFailure is not null);
        // A deleted file fails with FileMissing naming the clip, and the failure's Source is the
        // clip itself.
        Assert.Equal((Localizer.Instance.Format("FileMissing", "Gone"), gone), (engine.LastFailure!.Message, engine.LastFailure.Source));
        engine.DismissFailure();

        // A clip made by hand and never added to the manager, whose file holds only a few bytes of
        // text, fails as PlaybackFailed.
        var flac = new Models.SoundClip { Name = "Flac", AudioFilePath = Path.Combine(storage, "x.flac") };
        File.WriteAllText(flac.AudioFilePath, "fLaC");
        engine.Play(flac);
        await Until(() => engine.LastFailure is not null);
        Assert.Equal(Localizer.Instance.Format("PlaybackFailed", "Flac"), engine.LastFailure!.Message);

        EditConfig(config => config.OutputDeviceName = "Unplugged");
        engine.Play(AddClip("Here", Wav(storage, 0.2, "b.wav", 2)));
        // Waiting for a failure from the clip named Here skips the earlier failure; an output
        // device that cannot be found fails with MissingDeviceString and leaves the engine idle.
        await Until(() => engine.LastFailure?.Source.Name == "Here");
        Assert.Equal(Localizer.Instance.Format("MissingDeviceString", "Unplugged"), engine.LastFailure!.Message);
        Assert.False(engine.HasActivity);
    }
}
