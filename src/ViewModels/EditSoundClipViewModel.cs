using System.Diagnostics;
using Calsara.Localization;
using Calsara.Models;

namespace Calsara.ViewModels;

/// <summary>The clip editor: a name and an audio file, for a clip or for a new one on a tile.</summary>
public sealed class EditSoundClipViewModel : ViewModelBase
{
    private readonly string? clipId;
    private readonly (int Row, int Column)? tile;
    private string name = "", audioFilePath = "";
    private string? messageKey;
    private bool saving;

    public EditSoundClipViewModel(string? clipId, (int Row, int Column)? tile)
    {
        (this.clipId, this.tile) = (clipId, tile);
        FollowLanguage();
        if (clipId is null)
            return;
        if (SoundClipManager.GetClip(clipId, false) is { } clip)
            (name, audioFilePath) = (clip.Name, clip.AudioFilePath);
        else
            messageKey = "ClipNoLongerExists";
    }

    public string Title => Localizer.Instance[clipId is null ? "NewClipTitle" : "EditSoundClipTitle"];
    public string Name { get => name; set { name = value; OnPropertyChanged(); } }
    public string AudioFilePath { get => audioFilePath; set { audioFilePath = value; OnPropertyChanged(); } }
    public string? Message => messageKey is { } key ? Localizer.Instance[key] : null;
    public bool IsSaving => saving;
    public bool CanSave => !saving;

    /// <summary>Imports the audio and saves the clip; a new clip goes onto its tile when that is still empty.</summary>
    public async Task<bool> SaveAsync()
    {
        if (saving)
            return false;
        if (string.IsNullOrWhiteSpace(Name) || !File.Exists(AudioFilePath))
            return Done("ClipNotReady");
        SoundClip? clip = clipId is null ? new SoundClip() : SoundClipManager.GetClip(clipId, false);
        if (clip is null)
            return Done("ClipNoLongerExists");
        saving = true;
        messageKey = "Saving";
        OnPropertyChanged(string.Empty);
        try
        {
            using var imported = await SoundClipManager.Assets.ImportPlayableReservedAsync(AudioFilePath, CancellationToken.None);
            clip.Name = Name.Trim();
            clip.AudioFilePath = imported.Path;
            SoundClipManager.SaveClip(clip);
            return tile is { } target && clipId is null ? Done(PlaceOnTile(clip, target)) : Done(null);
        }
        catch (InvalidDataException)
        {
            return Done("AudioImportInvalid");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Trace.TraceError("Clip save failed: {0}", ex);
            return Done("SaveFailedEditor");
        }
    }

    /// <summary>Null when placed; else why the clip waits in the library.</summary>
    private string? PlaceOnTile(SoundClip clip, (int Row, int Column) target)
    {
        var config = ConfigManager.Config.CopyForEditing();
        if (target.Row >= config.GridSoundClipIds.Length || target.Column >= config.GridSoundClipIds[target.Row].Length)
            return "GridCellUnavailable";
        if (SoundClipManager.GetClip(config.GridSoundClipIds[target.Row][target.Column], true) is not null)
            return "GridCellOccupied";
        config.GridSoundClipIds[target.Row][target.Column] = clip.Id;
        ConfigManager.SaveAndOverwriteConfig(config);
        return null;
    }

    /// <summary>Shows the key's message; true when the clip was saved (the key is null or a placement notice).</summary>
    private bool Done(string? key)
    {
        bool saved = saving;
        saving = false;
        messageKey = key;
        OnPropertyChanged(string.Empty);
        return saved && key is null or "GridCellOccupied" or "GridCellUnavailable";
    }
}
