/*
 * Builds each board tile from its grid position and a clip id. The clip is looked up again on
 * every property read, so the label, accessible name and missing-file state are never cached. Any
 * change reported by the clip manager, the localizer or the sound engine refreshes every property
 * of the tile. Dispose must detach those three handlers. Activate plays the tile's clip, or opens
 * the new-clip window for that position if the tile is empty.
 */
using System.ComponentModel;
using Calsara.Localization;
using Calsara.Models;

namespace Calsara.ViewModels;

/// <summary>One row of the board's tiles.</summary>
public sealed class GridItemRow(List<SoundBoardGridItemViewModel> list)
{
    public List<SoundBoardGridItemViewModel> List { get; } = list;
}

/// <summary>One tile: plays its clip, or offers to add one when empty.</summary>
public sealed class SoundBoardGridItemViewModel : ViewModelBase
{
    private readonly int row, column;
    private readonly string clipId;

    public SoundBoardGridItemViewModel(int row, int column, string clipId)
    {
        (this.row, this.column, this.clipId) = (row, column, clipId);
        // The services keep a reference to this tile through these handlers until Dispose removes
        // them.
        SoundClipManager.PropertyChanged += Changed;
        Localizer.Instance.PropertyChanged += Changed;
        // A playback failure is when a deleted file becomes known.
        SoundEngine.PropertyChanged += Changed;
    }

    public SoundClip? Clip => SoundClipManager.GetClip(clipId, true);
    public bool SoundClipExists => Clip is not null;
    /// <summary>
    /// The disk is checked on every read, so a deleted file shows up at the next refresh.
    /// </summary>
    public bool FileMissing => Clip is { } clip && !File.Exists(clip.AudioFilePath);
    /// <summary>
    /// With no clip, the label is the add-clip text. With a clip whose file is missing, it is the
    /// clip name, a middle dot, and the missing-file text.
    /// </summary>
    public string Label => Clip is not { } clip ? Localizer.Instance["CreateClipInPlace"]
        : FileMissing ? clip.Name + " · " + Localizer.Instance["TileMissing"] : clip.Name;
    /// <summary>
    /// Row and column are shown 1-based, so the tile at row 0, column 2 is announced as row 1,
    /// column 3.
    /// </summary>
    public string AccessibleName => Clip is { } clip
        ? Localizer.Instance.Format("TilePlayName", clip.Name, row + 1, column + 1)
        : Localizer.Instance.Format("TileAddName", row + 1, column + 1);

    /// <summary>A click: play the clip, or create one on an empty tile.</summary>
    public void Activate()
    {
        if (Clip is { } clip) SoundEngine.Play(clip);
        else CreateClipInPlace();
    }

    public void AddToQueue()
    {
        if (Clip is { } clip) SoundEngine.Enqueue(clip);
    }

    public void Edit() => WindowManager.OpenEditSoundClipWindow(clipId);

    /// <summary>
    /// The tile's position is passed as a tuple so the library window knows where to place the
    /// chosen clip.
    /// </summary>
    public void ChooseExisting() => WindowManager.OpenClipLibraryWindow((row, column));

    public void CreateClipInPlace() => WindowManager.OpenNewSoundClipWindow(row, column);

    /// <summary>
    /// An empty property name refreshes every property, whatever the sender changed.
    /// </summary>
    private void Changed(object? sender, PropertyChangedEventArgs e) => OnPropertyChanged(string.Empty);

    public override void Dispose()
    {
        SoundClipManager.PropertyChanged -= Changed;
        Localizer.Instance.PropertyChanged -= Changed;
        SoundEngine.PropertyChanged -= Changed;
        base.Dispose();
    }
}
