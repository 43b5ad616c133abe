/*
 * Tests for the clip library window and its view model. Open builds a ClipLibraryViewModel with an
 * optional target tile and a numeric filter, then loads entries once; Select picks an entry by
 * display name. As these tests use them, filter 0 lists all clips, 1 clips not on the board, 2 the
 * trash, and 3 audio files in the sounds folder that no clip refers to. The tests cover assigning
 * clips to the board, trash and undo, restoring, recovering and cleaning up unreferenced audio,
 * and what the headless window shows.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Calsara.Helpers;
using Calsara.Localization;
using Calsara.Models;
using Calsara.ViewModels;
using Calsara.Views;
using static Calsara.Tests.TestSupport;

namespace Calsara.Tests;

public class LibraryTests
{
    private static async Task<ClipLibraryViewModel> Open((int, int)? destination = null, int filter = 0)
    {
        // Filter is set before the first refresh, so the initial load already applies it.
        var library = new ClipLibraryViewModel(destination) { Filter = filter };
        await library.RefreshAsync();
        return library;
    }

    /// <summary>
    /// Single throws if no entry, or more than one, carries that name.
    /// </summary>
    private static void Select(ClipLibraryViewModel library, string name) =>
        library.Selected = library.Entries.Single(entry => entry.Name == name);

    [AvaloniaFact]
    public async Task FiltersSearchAndAssignment()
    {
        string storage = FreshStorage();
        // A one-row board of three tiles, with Alpha placed on the middle tile.
        EditConfig(config => { config.GridRows = 1; config.GridColumns = 3; });
        AddClip("Alpha", Wav(storage, 0.1, "a.wav", 1), (0, 1));
        var beta = AddClip("Beta", Wav(storage, 0.1, "b.wav", 2));
        var gamma = AddClip("Gamma", Wav(storage, 0.1, "c.wav", 3));

        var library = await Open();
        Assert.Equal(["Alpha", "Beta", "Gamma"], library.Entries.Select(entry => entry.Name));
        // After a refresh, filter 1 leaves out Alpha because it sits on the board.
        library.Filter = 1;
        await library.RefreshAsync();
        Assert.Equal(["Beta", "Gamma"], library.Entries.Select(entry => entry.Name));
        library.Search = "gam";
        await library.RefreshAsync();
        Select(library, "Gamma");
        // With no target tile, Assign puts the clip on a free tile, here row 0 column 0.
        library.Assign();
        Assert.Equal(gamma.Id, Get<ConfigManager>().Config.GridSoundClipIds[0][0]);

        var forTile = await Open((0, 2));
        // With a target tile, Beta goes to the last tile of the row.
        Select(forTile, "Beta");
        forTile.Assign();
        Assert.Equal(beta.Id, Get<ConfigManager>().Config.GridSoundClipIds[0][2]);

        var full = await Open();
        // All three tiles are now taken, so assigning without a target reports that the grid is
        // full.
        Select(full, "Beta");
        full.Assign();
        Assert.Equal(Localizer.Instance["LibraryGridFull"], full.Message);
    }

    [AvaloniaFact]
    public async Task TrashUndoAndARestoreRefusedForATakenShortcut()
    {
        string storage = FreshStorage();
        var clip = AddClip("Jingle", Wav(storage, 0.1, "a.wav", 1), hotkey: "CTRL|J");
        var library = await Open();
        Select(library, "Jingle");
        // Trash sets the clip's trash flag and offers undo; UndoTrash clears the flag again.
        library.Trash();
        Assert.True(clip.IsInTrash && library.ShowUndo);
        library.UndoTrash();
        Assert.False(clip.IsInTrash);

        Select(library, "Jingle");
        library.Trash();
        // Another clip takes the same shortcut while Jingle is trashed, so undo and restore both
        // report HotkeyInUse and leave it in the trash.
        AddClip("Other", Wav(storage, 0.1, "b.wav", 2), hotkey: "CTRL|J");
        library.UndoTrash();
        Assert.Equal(Localizer.Instance["HotkeyInUse"], library.Message);
        Assert.True(clip.IsInTrash);
        var trash = await Open(filter: 2);
        Select(trash, "Jingle");
        trash.Restore();
        Assert.Equal(Localizer.Instance["HotkeyInUse"], trash.Message);
        Assert.True(clip.IsInTrash);
        // While Jingle is trashed, SoundClips holds only Other; clearing Other's shortcut frees
        // the combo so the restore goes through.
        Get<SoundClipManager>().GetClip(Get<SoundClipManager>().SoundClips.Values.Single().Id, true)!.Hotkey = "";
        trash.Restore();
        Assert.False(clip.IsInTrash);
    }

    [AvaloniaFact]
    public async Task UnreferencedAudioIsRecoveredOrCleanedUpAfterConfirmation()
    {
        // A clip with no audio path refers to no file.
        string storage = NewFolder();
        File.WriteAllText(Path.Combine(storage, "soundclips.json"), """{"old":{"Id":"old","Name":"No file","IsInTrash":true}}""");
        // Services are registered on this folder only after the clip file is written, so the
        // manager loads the seeded clip.
        App.RegisterServices(storage);
        string sounds = Directory.CreateDirectory(Path.Combine(storage, "sounds")).FullName;
        // Two .wav files sit in the sounds folder with no clip pointing at them, and filter 3
        // lists exactly these by file name.
        Wav(sounds, 0.1, "kept.wav", 1);
        string removed = Wav(sounds, 0.1, "removed.wav", 2);

        var library = await Open(filter: 3);
        Assert.Equal(["kept.wav", "removed.wav"], library.Entries.Select(entry => entry.Name));
        Select(library, "kept.wav");
        // Recovering the selected file creates a clip named after it, which becomes the only clip
        // in SoundClips.
        await library.RecoverAsync();
        Assert.Equal(Localizer.Instance["LibraryRecovered"], library.Message);
        var recovered = Assert.Single(Get<SoundClipManager>().SoundClips.Values);
        Assert.Equal("kept.wav", recovered.Name);

        library.Filter = 3;
        await library.RefreshAsync();
        IReadOnlyList<AudioCleanupCandidate>? shown = null;
        // CleanupAsync shows the candidates to a confirm callback and deletes nothing when it
        // returns false; once confirmed, the stray file is removed while the recovered clip's
        // audio stays.
        await library.CleanupAsync(candidates => { shown = candidates; return Task.FromResult(false); });
        Assert.True(File.Exists(removed));
        await library.CleanupAsync(_ => Task.FromResult(true));
        Assert.Contains(shown!, candidate => candidate.Path == removed);
        Assert.False(File.Exists(removed));
        Assert.True(File.Exists(recovered.AudioFilePath));
        Assert.Equal(Localizer.Instance["LibraryCleanupComplete"], library.Message);
    }

    [AvaloniaFact]
    public async Task TheWindowExplainsTheSelectionShowsItsPathAndStopsClips()
    {
        string storage = FreshStorage();
        var clip = AddClip("Jingle", Wav(storage, 5));
        var library = await Open();
        // The window is shown headlessly, and Shown collects the text of every visible TextBlock.
        var window = new ClipLibraryWindow { DataContext = library };
        window.Show();
        IEnumerable<string?> Shown() => window.GetVisualDescendants().OfType<TextBlock>()
            .Where(text => text.IsEffectivelyVisible).Select(text => text.Text);
        // With nothing selected, the hint asking for a selection is shown.
        Assert.Contains(Localizer.Instance["LibraryNeedsSelection"], Shown());

        Select(library, "Jingle");
        // The details expander is opened and UI jobs are run so the trash warning and the clip's
        // file path render.
        window.FindControl<Expander>("library_Details")!.IsExpanded = true;
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(Localizer.Instance["LibraryTrashConsequence"], Shown());
        Assert.Contains(clip.AudioFilePath, Shown());
        Assert.DoesNotContain(Localizer.Instance["LibraryNeedsSelection"], Shown());

        var engine = Get<ISoundEngine>();
        engine.Play(clip);
        await Until(() => engine.HasActivity);
        // The window's stop button halts playback at once, with no wait.
        window.FindControl<Button>("library_Stop")!.Command!.Execute(null);
        Assert.False(engine.HasActivity);
        window.Close();
    }
}
