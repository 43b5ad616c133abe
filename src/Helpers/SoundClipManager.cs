using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using Calsara.Models;

namespace Calsara.Helpers;

/// <summary>An unreferenced audio file in storage/sounds and its size when it was found.</summary>
public sealed record AudioCleanupCandidate(string Path, long Bytes);

/// <summary>Holds every clip, live and trashed, and saves them to soundclips.json.</summary>
public sealed class SoundClipManager : INotifyPropertyChanged
{
    private const string FileName = "soundclips.json";
    private readonly JsonIoManager json;
    private readonly Dictionary<string, SoundClip> clips;

    public SoundClipManager(JsonIoManager json)
    {
        this.json = json;
        Assets = new AudioAssetStore(json.StorageDirectory);
        Dictionary<string, SoundClip>? loaded = null;
        try { loaded = json.ConvertObjectsFromJSON<Dictionary<string, SoundClip>>(json.RetrieveJSONFromFile(FileName)); }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        { Trace.TraceError("Clips could not be read: {0}", ex.GetType().Name); }
        clips = new(StringComparer.Ordinal);
        foreach (var clip in (loaded ?? []).Values)
        {
            Assets.ResolveReference(clip);
            clips[clip.Id] = clip;
        }
    }

    public AudioAssetStore Assets { get; }

    public IReadOnlyDictionary<string, SoundClip> SoundClips =>
        clips.Values.Where(clip => !clip.IsInTrash).ToDictionary(clip => clip.Id);

    public IReadOnlyList<SoundClip> TrashedClips => [.. clips.Values.Where(clip => clip.IsInTrash)];

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>With liveOnly, null for an unknown or trashed clip.</summary>
    public SoundClip? GetClip(string? id, bool liveOnly) =>
        id is not null && clips.TryGetValue(id, out var clip) && !(liveOnly && clip.IsInTrash) ? clip : null;

    public void SaveClip(SoundClip clip)
    {
        // Audio inside storage/sounds under its content name is managed, so backups and a moved
        // storage folder find it by name.
        string name = Path.GetFileName(clip.AudioFilePath);
        if (Path.GetDirectoryName(Path.GetFullPath(clip.AudioFilePath)) == Path.GetFullPath(Assets.SoundsDirectory) && ProfileBackup.IsAudioName(name))
        {
            clip.ManagedAudioFileName = name;
            clip.ManagedAudioReferenceVersion = 1;
        }
        clips[clip.Id] = clip;
        Save();
    }

    public void RemoveSoundClip(string id) => SetTrash(id, true);

    public void RestoreSoundClip(string id) => SetTrash(id, false);

    private void SetTrash(string id, bool trashed)
    {
        if (!clips.TryGetValue(id, out var clip))
            throw new InvalidOperationException("Unknown clip.");
        clip.IsInTrash = trashed;
        Save();
    }

    private void Save()
    {
        json.WriteJSONToFile(FileName, json.ConvertObjectsToJSON(clips));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SoundClips)));
    }

    /// <summary>
    /// Audio files in storage/sounds that no clip, live or trashed, and no pending import refers to.
    /// A clip with no audio path refers to no file.
    /// </summary>
    public IReadOnlyList<string> FindUnreferencedAudio()
    {
        if (!Directory.Exists(Assets.SoundsDirectory))
            return [];
        var referenced = clips.Values.Where(clip => clip.AudioFilePath.Length > 0)
            .Select(clip => Path.GetFullPath(clip.AudioFilePath)).ToHashSet(StringComparer.Ordinal);
        return [.. Directory.EnumerateFiles(Assets.SoundsDirectory)
            .Select(Path.GetFullPath)
            .Where(path => !referenced.Contains(path) && !Assets.IsReserved(path))
            .Order(StringComparer.Ordinal)];
    }

    public IReadOnlyList<AudioCleanupCandidate> GetAudioCleanupCandidates() =>
        [.. FindUnreferencedAudio().Select(path => new AudioCleanupCandidate(path, new FileInfo(path).Length))];

    /// <summary>Deletes only candidates that are still unreferenced and unchanged in size.</summary>
    public void DeleteUnreferencedAudio(IEnumerable<AudioCleanupCandidate> candidates)
    {
        var unreferenced = FindUnreferencedAudio().ToHashSet(StringComparer.Ordinal);
        foreach (var candidate in candidates)
        {
            if (unreferenced.Contains(candidate.Path) && new FileInfo(candidate.Path).Length == candidate.Bytes)
                File.Delete(candidate.Path);
        }
    }
}
