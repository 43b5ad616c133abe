/*
 * Boots the App headless for xUnit, with XDG_CONFIG_HOME pointed at a temporary folder. The tests
 * are run serially because the service Locator and that environment variable are process-wide. The
 * helpers create temp folders, register services on fresh storage, write small PCM WAV files, save
 * clips and tile assignments, edit the config, and pump the UI dispatcher.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Calsara.Helpers;
using Calsara.Models;

[assembly: AvaloniaTestApplication(typeof(Calsara.Tests.TestSupport))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calsara.Tests;

/// <summary>Starts the program's App headless on a throw-away application-data folder.</summary>
public static class TestSupport
{
    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    /// <summary>
    /// The "N" GUID format gives 32 hex digits, so each call gets a new folder.
    /// </summary>
    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "calsara-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Registers the program's services on a fresh storage folder; returns the folder.</summary>
    public static string FreshStorage()
    {
        string storage = NewFolder();
        App.RegisterServices(storage);
        return storage;
    }

    public static T Get<T>() => Locator.Current.GetService<T>()!;

    /// <summary>A mono 8 kHz 16-bit WAV of the given length.</summary>
    public static string Wav(string folder, double seconds, string name = "clip.wav", byte fill = 1)
    {
        // 8000 samples a second at 2 bytes each is 16000 bytes a second, so 0.1 s gives 1600 data
        // bytes.
        int bytes = (int)(seconds * 16000);
        using var writer = new BinaryWriter(File.Create(Path.Combine(folder, name)));
        // The RIFF size is the 36 header bytes after it plus the data, i.e. the file length minus
        // 8.
        writer.Write("RIFF"u8); writer.Write(36 + bytes); writer.Write("WAVEfmt "u8);
        // This is the fmt chunk: length 16, PCM format 1, one channel, 8000 Hz and 16000 bytes a
        // second.
        writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(8000); writer.Write(16000);
        writer.Write((short)2); writer.Write((short)16); writer.Write("data"u8); writer.Write(bytes);
        // Every sample byte equals fill, so a different fill gives different file content.
        writer.Write(Enumerable.Repeat(fill, bytes).ToArray());
        return Path.Combine(folder, name);
    }

    /// <summary>Saves a clip with imported audio and, when given, puts it on a tile.</summary>
    public static SoundClip AddClip(string name, string audio, (int Row, int Column)? tile = null, string hotkey = "")
    {
        var clips = Get<SoundClipManager>();
        // The reservation is released when the method returns, after SaveClip has recorded the
        // imported path.
        using var imported = clips.Assets.ImportPlayableReservedAsync(audio, CancellationToken.None).GetAwaiter().GetResult();
        var clip = new SoundClip { Name = name, AudioFilePath = imported.Path, Hotkey = hotkey };
        clips.SaveClip(clip);
        if (tile is { } cell)
        {
            // The live config is not changed in place. An editable copy is changed and saved back
            // whole.
            var config = Get<ConfigManager>().Config.CopyForEditing();
            config.GridSoundClipIds[cell.Row][cell.Column] = clip.Id;
            Get<ConfigManager>().SaveAndOverwriteConfig(config);
        }
        return clip;
    }

    public static void EditConfig(Action<Config> edit)
    {
        var config = Get<ConfigManager>().Config.CopyForEditing();
        edit(config);
        Get<ConfigManager>().SaveAndOverwriteConfig(config);
    }

    /// <summary>Runs the UI thread until the condition holds, or fails after five seconds.</summary>
    public static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting.");
            await Task.Delay(20);
            // Each pass waits 20 ms, then runs queued dispatcher jobs so that work posted to the
            // UI thread can finish.
            Dispatcher.UIThread.RunJobs();
        }
    }
}
