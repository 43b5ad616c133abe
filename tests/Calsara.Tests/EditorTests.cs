/*
 * Tests for saving clips through EditSoundClipViewModel, which is built with an existing clip id
 * (or null for a new clip) and an optional grid position. A new clip is imported into the
 * storage's sounds folder and placed on its position. A save is refused when the form is not ready
 * or the audio does not decode, and an editor for an id that no longer exists reports this.
 */
using Avalonia.Headless.XUnit;
using Calsara.Helpers;
using Calsara.Localization;
using Calsara.ViewModels;
using static Calsara.Tests.TestSupport;

namespace Calsara.Tests;

public class EditorTests
{
    [AvaloniaFact]
    public async Task ANewClipIsImportedAndPutOnItsTile()
    {
        string storage = FreshStorage();
        // The name is trimmed on save, and the clip's stored path lies under the storage's sounds
        // folder rather than at the source file.
        var editor = new EditSoundClipViewModel(null, (1, 2)) { Name = "  Intro ", AudioFilePath = Wav(storage, 0.1) };
        Assert.True(await editor.SaveAsync());
        var clip = Assert.Single(Get<SoundClipManager>().SoundClips.Values);
        Assert.Equal("Intro", clip.Name);
        Assert.StartsWith(Path.Combine(storage, "sounds"), clip.AudioFilePath, StringComparison.Ordinal);
        Assert.Equal(clip.Id, Get<ConfigManager>().Config.GridSoundClipIds[1][2]);

        // A second new clip for the same tile waits in the library.
        var late = new EditSoundClipViewModel(null, (1, 2)) { Name = "Late", AudioFilePath = Wav(storage, 0.1, "b.wav", 2) };
        // The save still succeeds, but the message reports the tile as occupied and the first clip
        // keeps its place.
        Assert.True(await late.SaveAsync());
        Assert.Equal(Localizer.Instance["GridCellOccupied"], late.Message);
        Assert.Equal(clip.Id, Get<ConfigManager>().Config.GridSoundClipIds[1][2]);
        Assert.Equal(2, Get<SoundClipManager>().SoundClips.Count);
    }

    [AvaloniaFact]
    public async Task SaveRefusesAnIncompleteFormUnreadableAudioAndAGoneClip()
    {
        string storage = FreshStorage();
        var clip = AddClip("Saved", Wav(storage, 0.1));
        string saved = clip.AudioFilePath;

        // An audio path that does not exist leaves the form not ready.
        var editor = new EditSoundClipViewModel(clip.Id, null) { AudioFilePath = Path.Combine(storage, "none.wav") };
        Assert.False(await editor.SaveAsync());
        Assert.Equal(Localizer.Instance["ClipNotReady"], editor.Message);

        // A .wav file holding text passes the form check but fails import; the clip keeps its old
        // name and path, so nothing is saved partly.
        File.WriteAllText(Path.Combine(storage, "text.wav"), "no audio");
        editor.Name = "Renamed";
        editor.AudioFilePath = Path.Combine(storage, "text.wav");
        Assert.False(await editor.SaveAsync());
        Assert.Equal(Localizer.Instance["AudioImportInvalid"], editor.Message);
        Assert.Equal(("Saved", saved), (clip.Name, clip.AudioFilePath));

        // Opening the editor with an unknown id sets the message at construction.
        Assert.Equal(Localizer.Instance["ClipNoLongerExists"], new EditSoundClipViewModel("gone", null).Message);
    }
}
