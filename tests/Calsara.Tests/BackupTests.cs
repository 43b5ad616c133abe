/*
 * Tests a profile backup from export through staging to being applied. QueueRestore builds a
 * two-clip board and exports it, then changes the board so the live data differs from the backup.
 * It then stages the backup, queues it and returns the storage and stage folders. The tests check
 * that applying the restore brings back the board while keeping the replaced data aside, that an
 * altered stage is refused, and that unreadable settings make the export report BackupFailed.
 */
using Avalonia.Headless.XUnit;
using Calsara.Helpers;
using Calsara.Localization;
using Calsara.Models;
using Calsara.ViewModels;
using static Calsara.Tests.TestSupport;

namespace Calsara.Tests;

public class BackupTests
{
    private static async Task<(string Storage, string Backup)> QueueRestore()
    {
        string storage = FreshStorage();
        // The two clips fill row 0, columns 0 and 1.
        AddClip("One", Wav(storage, 0.1, "a.wav", 1), (0, 0));
        AddClip("Two", Wav(storage, 0.1, "b.wav", 2), (0, 1));
        var backup = new ProfileBackup(Get<JsonIoManager>());
        string file = Path.Combine(NewFolder(), "backup.zip");
        await backup.ExportAsync(file, CancellationToken.None);

        // The profile changes after the backup.
        EditConfig(config => config.GridSoundClipIds[0][1] = "");
        AddClip("Three", Wav(storage, 0.1, "c.wav", 3), (0, 1));

        // The stage folder still exists after the prepared restore is disposed, as the first test
        // checks.
        using var prepared = await backup.PrepareRestoreAsync(file, CancellationToken.None);
        // The count is two because "Three" was added after the export.
        Assert.Equal(2, prepared.ClipCount);
        ProfileRestore.Queue(storage, prepared);
        return (storage, prepared.DirectoryPath);
    }

    [Fact]
    public async Task ExportPrepareAndApplyBringBackTheBoardAndKeepThePreviousData()
    {
        var (storage, stage) = await QueueRestore();
        Assert.True(Directory.Exists(stage));

        // The second slot shows "Two" again, not "Three".
        Assert.Equal("BackupRestored", ProfileRestore.ApplyPending(storage));
        var clips = new SoundClipManager(new JsonIoManager(storage));
        var config = new ConfigManager(new JsonIoManager(storage)).Config;
        Assert.Equal(["One", "Two"], clips.SoundClips.Values.Select(clip => clip.Name).Order());
        Assert.Equal(["One", "Two"], config.GridSoundClipIds[0][..2].Select(id => clips.GetClip(id, true)!.Name));
        Assert.All(clips.SoundClips.Values, clip => Assert.True(File.Exists(clip.AudioFilePath)));
        // Exactly one folder holding the replaced data is kept, and it still contains "Three".
        string kept = Assert.Single(Directory.GetDirectories(storage, ".previous-*"));
        Assert.Contains("Three", File.ReadAllText(Path.Combine(kept, "soundclips.json")));
        Assert.False(Directory.Exists(stage));
        // Once the restore has been applied, nothing is pending.
        Assert.Null(ProfileRestore.ApplyPending(storage));
    }

    [Fact]
    public async Task ATamperedStageIsRefusedAndThePreviousDataStays()
    {
        var (storage, stage) = await QueueRestore();
        string before = File.ReadAllText(Path.Combine(storage, "soundclips.json"));
        // Appending a space keeps the JSON valid but changes the staged file's bytes.
        File.AppendAllText(Path.Combine(stage, "incoming", "options.json"), " ");

        Assert.Equal("BackupKeptPrevious", ProfileRestore.ApplyPending(storage));
        Assert.Equal(before, File.ReadAllText(Path.Combine(storage, "soundclips.json")));
        Assert.Empty(Directory.GetDirectories(storage, ".previous-*"));
        // The restore request is removed even when the restore is refused.
        Assert.False(File.Exists(Path.Combine(storage, ProfileRestore.RequestFile)));
    }

    [AvaloniaFact]
    public async Task ABackupOfUnreadableSettingsShowsBackupFailed()
    {
        string storage = FreshStorage();
        // The settings file is written as invalid JSON, so reading it fails.
        File.WriteAllText(Path.Combine(storage, "options.json"), "{ not json");
        var settings = new SettingsViewModel();
        // The function stands in for the save dialog and returns a path in a new folder.
        await settings.ExportBackupAsync(() => Task.FromResult<string?>(Path.Combine(NewFolder(), "backup.zip")));
        Assert.Equal(Localizer.Instance["BackupFailed"], settings.BackupMessage);
    }
}
