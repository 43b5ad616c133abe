// Stand-in for the audio output device layer: these machines have no sound card. It names the
// output devices and "plays" a file on one by lasting exactly as long as the file's audio does,
// without producing sound. WAV length comes from its header, MP3 and Ogg Vorbis through the
// NLayer and NVorbis decoders; any other kind is a playback failure.
using NLayer;
using NVorbis;

namespace Calsara.Helpers.Audio;

public static class AudioOutput
{
    public static IReadOnlyList<string> Devices { get; } = ["Built-in Output", "Headphones"];

    public static string DefaultDevice => Devices[0];

    /// <summary>Opens the file on the device and returns how long its audio lasts.</summary>
    public static TimeSpan Open(string path, string device)
    {
        if (!Devices.Contains(device))
            throw new IOException("Device not found.");
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".wav" => WavLength(path),
            ".mp3" => Decode(() => { using var file = new MpegFile(path); return file.Duration; }),
            ".ogg" => Decode(() => { using var reader = new VorbisReader(path); return reader.TotalTime; }),
            _ => throw new NotSupportedException("No decoder for this kind of audio.")
        };
    }

    /// <summary>Lasts as long as the audio; cancelling stops it.</summary>
    public static Task PlayAsync(TimeSpan length, CancellationToken token) => Task.Delay(length, token);

    private static TimeSpan Decode(Func<TimeSpan> read)
    {
        try { return read(); }
        catch (Exception ex) when (ex is not IOException) { throw new InvalidDataException("Audio could not be decoded.", ex); }
    }

    private static TimeSpan WavLength(string path)
    {
        using var reader = new BinaryReader(File.OpenRead(path));
        if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not a WAV file.");
        reader.ReadInt32();
        if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("Not a WAV file.");
        int byteRate = 0;
        while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
        {
            string chunk = new(reader.ReadChars(4));
            uint size = reader.ReadUInt32();
            if (chunk == "fmt ")
            {
                reader.ReadBytes(8);
                byteRate = reader.ReadInt32();
                reader.BaseStream.Seek(size - 12 + (size & 1), SeekOrigin.Current);
            }
            else if (chunk == "data")
            {
                if (byteRate <= 0) throw new InvalidDataException("WAV format chunk missing.");
                return TimeSpan.FromSeconds((double)size / byteRate);
            }
            else reader.BaseStream.Seek(size + (size & 1), SeekOrigin.Current);
        }
        throw new InvalidDataException("WAV data chunk missing.");
    }
}
