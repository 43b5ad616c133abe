using System.Security.Cryptography;
using System.Text;
using Calsara.Models;

namespace Calsara.Helpers;

/// <summary>
/// The audio copies in storage/sounds, each named by the SHA-256 of its content plus its
/// extension, so the same content always lands on the same file.
/// </summary>
public sealed class AudioAssetStore(string storageDirectory)
{
    private readonly Dictionary<string, int> reserved = new(StringComparer.Ordinal);

    public string SoundsDirectory { get; } = Path.Combine(storageDirectory, "sounds");

    /// <summary>Points a managed clip (reference version 1) at its file in storage/sounds.</summary>
    public void ResolveReference(SoundClip clip)
    {
        if (clip.ManagedAudioReferenceVersion == 1 && ProfileBackup.IsAudioName(clip.ManagedAudioFileName))
            clip.AudioFilePath = Path.Combine(SoundsDirectory, clip.ManagedAudioFileName!);
    }

    internal bool IsReserved(string path)
    {
        lock (reserved)
            return reserved.ContainsKey(path);
    }

    /// <summary>
    /// Refuses a file whose extension and content are not one of the same supported kind.
    /// </summary>
    public static async Task ValidateAudioAsync(string path, CancellationToken token)
    {
        byte[] head = new byte[12];
        int read;
        await using (var input = File.OpenRead(path))
            read = await input.ReadAtLeastAsync(head, head.Length, false, token).ConfigureAwait(false);
        string ascii = Encoding.ASCII.GetString(head, 0, read);
        bool frameSync = read >= 2 && head[0] == 0xFF && (head[1] & 0xE0) == 0xE0;
        bool valid = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".wav" => read == 12 && ascii.StartsWith("RIFF", StringComparison.Ordinal) && ascii[8..] == "WAVE",
            ".mp3" => ascii.StartsWith("ID3", StringComparison.Ordinal) || frameSync,
            ".ogg" or ".opus" => ascii.StartsWith("OggS", StringComparison.Ordinal),
            ".flac" => ascii.StartsWith("fLaC", StringComparison.Ordinal),
            ".m4a" => read >= 8 && ascii[4..8] == "ftyp",
            ".aac" => frameSync || (read >= 8 && ascii[4..8] == "ftyp"),
            _ => false
        };
        if (!valid)
            throw new InvalidDataException("Unsupported audio file.");
    }

    /// <summary>
    /// Validates the file and copies it into storage/sounds. The returned reservation keeps the
    /// copy out of cleanup until it is disposed.
    /// </summary>
    public async Task<Reservation> ImportPlayableReservedAsync(string path, CancellationToken token)
    {
        await ValidateAudioAsync(path, token).ConfigureAwait(false);
        string hash;
        await using (var input = File.OpenRead(path))
            hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(input, token).ConfigureAwait(false));
        string target = Path.GetFullPath(Path.Combine(SoundsDirectory, hash + Path.GetExtension(path).ToLowerInvariant()));
        var reservation = new Reservation(this, target);
        try
        {
            if (!File.Exists(target))
            {
                Directory.CreateDirectory(SoundsDirectory);
                string temporary = target + ".importing-" + Guid.NewGuid().ToString("N");
                try
                {
                    File.Copy(path, temporary);
                    File.Move(temporary, target, true);
                }
                finally { ProfileBackup.DeleteTemporary(temporary); }
            }
            return reservation;
        }
        catch
        {
            reservation.Dispose();
            throw;
        }
    }

    public sealed class Reservation : IDisposable
    {
        private readonly AudioAssetStore store;
        private bool disposed;

        internal Reservation(AudioAssetStore store, string path)
        {
            this.store = store;
            Path = path;
            lock (store.reserved)
                store.reserved[path] = store.reserved.GetValueOrDefault(path) + 1;
        }

        public string Path { get; }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            lock (store.reserved)
            {
                if (--store.reserved[Path] == 0)
                    store.reserved.Remove(Path);
            }
        }
    }
}
