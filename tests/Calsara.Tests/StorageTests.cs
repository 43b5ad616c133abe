/*
 * Tests the storage layer against real files in temporary folders. Config JSON is normalized on
 * load, and trashing or restoring a clip must survive a new SoundClipManager built over the same
 * storage folder. The cleanup scan must spare audio used by live clips, trashed clips and held
 * import reservations. Imports are named by their content and refuse files that are not audio.
 */
using Calsara.Helpers;
using Calsara.Models;
using static Calsara.Tests.TestSupport;

namespace Calsara.Tests;

public class StorageTests
{
    [Fact]
    public void LoadingCorrectsTheGridAndKeepsEveryIdInItsCell()
    {
        var json = new JsonIoManager(NewFolder());
        // 40 rows is clamped to Config.MaximumGridSize. The three-id first row is cut to the two
        // columns, the null becomes "", and rows past the two given are padded with empty ids.
        var config = json.ConvertObjectsFromJSON<Config>("""{"GridRows":40,"GridColumns":2,"GridSoundClipIds":[["a","b","c"],[null,"d"]]}""")!;
        Assert.True(config.WasNormalizedOnLoad);
        Assert.Equal(Config.MaximumGridSize, config.GridRows);
        Assert.Equal(["a", "b"], config.GridSoundClipIds[0]);
        Assert.Equal(["", "d"], config.GridSoundClipIds[1]);
        Assert.All(config.GridSoundClipIds.Skip(2), row => Assert.Equal(["", ""], row));

        // Saving the normalized config and loading it again must not need correcting a second
        // time.
        var clean = json.ConvertObjectsFromJSON<Config>(json.ConvertObjectsToJSON(config))!;
        Assert.False(clean.WasNormalizedOnLoad);
    }

    [Fact]
    public void TrashAndRestoreSurviveARestart()
    {
        string storage = FreshStorage();
        var clip = AddClip("Kept", Wav(storage, 0.1));
        Get<SoundClipManager>().RemoveSoundClip(clip.Id);

        // A second manager reads only what the first one wrote to disk.
        var reloaded = new SoundClipManager(new JsonIoManager(storage));
        Assert.Null(reloaded.GetClip(clip.Id, true));
        Assert.Equal("Kept", Assert.Single(reloaded.TrashedClips).Name);
        reloaded.RestoreSoundClip(clip.Id);

        var again = new SoundClipManager(new JsonIoManager(storage));
        Assert.Equal(clip.AudioFilePath, again.GetClip(clip.Id, true)!.AudioFilePath);
        Assert.Empty(again.TrashedClips);
    }

    [Fact]
    public async Task UnreferencedAudioLeavesOutClipsTrashAndPendingImports()
    {
        string storage = FreshStorage();
        var clips = Get<SoundClipManager>();
        // Each file gets its own fill byte, so the contents differ and content-based naming keeps
        // them as separate files.
        var trashed = AddClip("Trashed", Wav(storage, 0.1, fill: 1));
        clips.RemoveSoundClip(trashed.Id);
        AddClip("Live", Wav(storage, 0.1, fill: 2));
        // The reservation stays held until the test ends, so its file must survive the deletion.
        using var pending = await clips.Assets.ImportPlayableReservedAsync(Wav(storage, 0.1, fill: 3), CancellationToken.None);
        // These files are written straight into the sounds folder, and no clip refers to them.
        string loose = Wav(Path.Combine(storage, "sounds"), 0.1, "loose.wav", 4);
        string changed = Wav(Path.Combine(storage, "sounds"), 0.1, "changed.wav", 5);

        Assert.Equal([changed, loose], clips.FindUnreferencedAudio());
        var candidates = clips.GetAudioCleanupCandidates();
        // Growing the file after the candidates were taken makes it no longer match its candidate
        // entry, and the test expects it to be kept.
        File.AppendAllText(changed, "grown");
        clips.DeleteUnreferencedAudio(candidates);
        Assert.False(File.Exists(loose));
        Assert.True(File.Exists(changed));
        Assert.True(File.Exists(pending.Path) && File.Exists(trashed.AudioFilePath));
    }

    [Fact]
    public async Task ImportNamesByContentAndRefusesWhatIsNotAudio()
    {
        string folder = NewFolder();
        var store = new AudioAssetStore(folder);
        using var first = await store.ImportPlayableReservedAsync(Wav(folder, 0.1, "one.wav"), CancellationToken.None);
        // The same bytes under another name and an upper-case extension resolve to the same stored
        // path.
        using var second = await store.ImportPlayableReservedAsync(Wav(folder, 0.1, "two.WAV"), CancellationToken.None);
        Assert.Equal(first.Path, second.Path);
        Assert.True(ProfileBackup.IsAudioName(Path.GetFileName(first.Path)));
        Assert.EndsWith(".wav", first.Path, StringComparison.Ordinal);

        File.Copy(Path.Combine(folder, "one.wav"), Path.Combine(folder, "fake.mp3"));
        File.WriteAllText(Path.Combine(folder, "text.wav"), "not audio at all");
        await Assert.ThrowsAsync<InvalidDataException>(() => store.ImportPlayableReservedAsync(Path.Combine(folder, "fake.mp3"), CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => store.ImportPlayableReservedAsync(Path.Combine(folder, "text.wav"), CancellationToken.None));
        // Refused imports must leave nothing behind in the sounds folder.
        Assert.Single(Directory.GetFiles(Path.Combine(folder, "sounds")));
    }
}
