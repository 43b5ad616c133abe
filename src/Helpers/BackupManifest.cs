namespace Calsara.Helpers;

/// <summary>The manifest.json of a backup archive: every entry but itself, by name.</summary>
internal sealed class BackupManifest
{
    public int Version { get; set; } = 1;
    public Dictionary<string, BackupFile> Files { get; set; } = new(StringComparer.Ordinal);
}

internal sealed record BackupFile(long Bytes, string Sha256);
