using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Calsara.Helpers;

/// <summary>Reads and writes the JSON files of the storage folder.</summary>
public sealed class JsonIoManager(string storageDirectory)
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        TypeInfoResolver = JsonTypeInfoResolver.Combine(SoundClipManagerContext.Default, new DefaultJsonTypeInfoResolver())
    };

    public string StorageDirectory { get; } = storageDirectory;

    /// <summary>Empty text for a file that does not exist yet.</summary>
    public string RetrieveJSONFromFile(string name)
    {
        string path = Path.Combine(StorageDirectory, name);
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    public T? ConvertObjectsFromJSON<T>(string text) =>
        string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text, Options);

    public string ConvertObjectsToJSON<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>Replaces the file atomically, so a crash leaves the old or the new text.</summary>
    public void WriteJSONToFile(string name, string text)
    {
        Directory.CreateDirectory(StorageDirectory);
        ProfileBackup.WritePrivate(Path.Combine(StorageDirectory, name), text);
    }
}
