using System.Text.Json.Serialization;

namespace Calsara.Models;

/// <summary>One clip of soundclips.json, stored in a dictionary by Id.</summary>
public sealed class SoundClip : IJsonOnDeserialized
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string AudioFilePath { get; set; } = "";
    public string Hotkey { get; set; } = "";
    public bool IsInTrash { get; set; }
    /// <summary>The file name inside storage/sounds when the audio is managed by the app.</summary>
    public string? ManagedAudioFileName { get; set; }
    public int ManagedAudioReferenceVersion { get; set; }

    /// <summary>Not saved: loading had to correct this clip.</summary>
    [JsonIgnore]
    public bool WasNormalized { get; private set; }

    void IJsonOnDeserialized.OnDeserialized()
    {
        WasNormalized = string.IsNullOrEmpty(Id) || Name is null || AudioFilePath is null || Hotkey is null;
        if (string.IsNullOrEmpty(Id)) Id = Guid.NewGuid().ToString("N");
        Name ??= "";
        AudioFilePath ??= "";
        Hotkey ??= "";
    }
}
