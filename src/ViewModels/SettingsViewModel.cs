/*
 * Backs the settings window: board size and tile options, shortcut capture, language and
 * appearance, backup export and restore, and sign-out. Every setting edit goes through Save, which
 * reports failure as SaveFailed. Shortcut rows mirror the stop combo and the live clips; Capture
 * hands the next combo from HotkeysManager to one row, and Captured checks and saves it. Changes
 * in the config, clips or language rebuild the rows and refresh every bound property. Dispose
 * stops the permission poll, cancels a capture and drops those subscriptions.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using Avalonia.Threading;
using Calsara.Helpers;
using Calsara.Localization;
using Calsara.Models;
using Calsara.Native.Hotkeys;

namespace Calsara.ViewModels;

/// <summary>
/// Section stores these as ints, so their order decides which section each int selects;
/// WindowManager casts them the same way.
/// </summary>
public enum SettingsSection
{
    Shortcuts,
    Board,
    General,
    Account,
}

/// <summary>Settings: shortcuts, board, language and appearance, backup, account.</summary>
public sealed class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// The selected index is mapped through these arrays, so LanguageValues must match the order of
    /// Languages and AppearanceValues the order of Appearances.
    /// </summary>
    private static readonly string[] LanguageValues = ["system", "de", "en"];
    private static readonly string[] AppearanceValues = ["Dark", "Light"];
    private readonly DispatcherTimer permissionPoll;
    /// <summary>
    /// Starts on Board through the field, so construction doesn't start the permission poll.
    /// </summary>
    private int section = (int)SettingsSection.Board;
    private string? messageKey, backupKey;
    private bool backupBusy;
    private ShortcutRow? capturing;

    public SettingsViewModel(ShortcutPermission? permission = null)
    {
        Permission = permission ?? new ShortcutPermission();
        SyncShortcutRows();
        // These subscriptions are to objects that outlive the window; Dispose removes them.
        ConfigManager.PropertyChanged += DataChanged;
        SoundClipManager.PropertyChanged += DataChanged;
        Localizer.Instance.PropertyChanged += LanguageChanged;
        permissionPoll = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => PollPermission());
    }

    public int Section
    {
        get => section;
        set
        {
            section = value;
            OnPropertyChanged();
            // The permission is polled only while the Shortcuts section is shown.
            if (value == (int)SettingsSection.Shortcuts) { permissionPoll.Start(); PollPermission(); }
            else permissionPoll.Stop();
        }
    }

    public string? Message => messageKey is { } key ? Localizer.Instance[key] : null;

    // Board

    public int Rows => ConfigManager.Config.GridRows ?? 5;
    public int Columns => ConfigManager.Config.GridColumns ?? 5;
    public string TileCount => Localizer.Instance.Format("SetTileCount", Rows * Columns);
    public string FewerRowsName => Localizer.Instance.Format("SetFewer", Localizer.Instance["SetRows"]);
    public string MoreRowsName => Localizer.Instance.Format("SetMore", Localizer.Instance["SetRows"]);
    public string FewerColumnsName => Localizer.Instance.Format("SetFewer", Localizer.Instance["SetColumns"]);
    public string MoreColumnsName => Localizer.Instance.Format("SetMore", Localizer.Instance["SetColumns"]);

    /// <summary>
    /// A cell shows as filled only when its id names a live clip; "" and trashed ids show empty.
    /// </summary>
    public List<GridPreviewRow> GridPreview =>
        [.. ConfigManager.Config.GridSoundClipIds.Select(row =>
            new GridPreviewRow([.. row.Select(id => new GridCell(SoundClipManager.GetClip(id, true) is not null))]))];

    /// <summary>
    /// The value is passed on unclamped, so at Rows 1 this asks for 0.
    /// </summary>
    public void FewerRows() => Save(config => config.GridRows = Rows - 1);
    public void MoreRows() => Save(config => config.GridRows = Rows + 1);
    public void FewerColumns() => Save(config => config.GridColumns = Columns - 1);
    public void MoreColumns() => Save(config => config.GridColumns = Columns + 1);

    public bool AutoScaleTilesToWindow
    {
        get => ConfigManager.Config.AutoScaleTilesToWindow;
        set => Save(config => config.AutoScaleTilesToWindow = value);
    }

    public bool ShowTips
    {
        get => !ConfigManager.Config.HideTutorial;
        set => Save(config => config.HideTutorial = !value);
    }

    /// <summary>Saves the edit; a failure is shown as SaveFailed.</summary>
    private bool Save(Action<Config> edit)
    {
        // Only a failure raises a refresh here; on success the message is simply cleared.
        messageKey = TryEditConfig(edit) ? null : "SaveFailed";
        if (messageKey is not null)
            OnPropertyChanged(string.Empty);
        return messageKey is null;
    }

    // Shortcuts

    public ShortcutPermission Permission { get; }
    public ObservableCollection<ShortcutRow> ShortcutRows { get; } = [];

    public void GrantPermission() => Permission.Grant();

    private void PollPermission() => Permission.Poll();

    /// <summary>The stop row first, then one row per live clip; existing rows keep their messages.</summary>
    private void SyncShortcutRows()
    {
        // Clips are ordered by name, ignoring case in the current culture; the rows are rebuilt
        // only when their id order differs from the stop id followed by these ids.
        var clips = SoundClipManager.SoundClips.Values.OrderBy(clip => clip.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        if (!ShortcutRows.Select(row => row.Id).SequenceEqual(clips.Select(clip => clip.Id).Prepend(HotkeysManager.StopId)))
        {
            // A rebuild drops the captured row, so its capture is cancelled first.
            CancelCapture();
            ShortcutRows.Clear();
            ShortcutRows.Add(new ShortcutRow(HotkeysManager.StopId));
            foreach (var clip in clips) ShortcutRows.Add(new ShortcutRow(clip.Id));
        }
        // Names and keys are refreshed on every call, even when no rebuild was needed.
        ShortcutRows[0].Update(Localizer.Instance["SetStopAllClips"], ConfigManager.Config.GlobalKillAudioHotkey);
        for (int i = 0; i < clips.Count; i++)
            ShortcutRows[i + 1].Update(clips[i].Name, clips[i].Hotkey);
    }

    /// <summary>The next combo from the keyboard hook goes to this row.</summary>
    public void Capture(ShortcutRow row)
    {
        // Any earlier capture is ended first so only one row shows as capturing.
        CancelCapture();
        capturing = row;
        row.SetMessage(null, false);
        row.SetCapturing(true);
        // While this is set, HotkeysManager hands every combo to it instead of playing clips.
        HotkeysManager.Capture = combo => Captured(row, combo);
    }

    private void CancelCapture()
    {
        // HotkeysManager's capture is cleared only when this view model started one.
        if (HotkeysManager.Capture is not null && capturing is not null)
            HotkeysManager.Capture = null;
        capturing?.SetCapturing(false);
        capturing = null;
    }

    /// <summary>Escape clears; a combo another row holds or one that is reserved is refused.</summary>
    internal void Captured(ShortcutRow row, string combo)
    {
        // Capture ends on the first combo, so later combos play clips again.
        CancelCapture();
        if (combo == "UNBIND_HOTKEY")
        {
            Assign(row, "");
            return;
        }
        string display = MacKeyboardLayout.FormatHotkey(combo, null);
        // Another row's key is checked first so the message can name the row that holds it;
        // AssignmentError then refuses reserved combos.
        if (ShortcutRows.FirstOrDefault(other => other != row && other.Key == combo) is { } holder)
            row.SetMessage(Localizer.Instance.Format("SetKeyInUse", display, holder.Name), true);
        else if (HotkeysManager.AssignmentError(row.Id, combo) is { } error)
            row.SetMessage(error == "HotkeyReserved" ? Localizer.Instance.Format("SetKeyReserved", display) : Localizer.Instance[error], true);
        else
            Assign(row, combo);
    }

    public void RemoveShortcut(ShortcutRow row) => Assign(row, "");

    private void Assign(ShortcutRow row, string key)
    {
        // The stop row is saved in the config and clip rows on their clip; the row shows the new
        // key only after a successful save.
        bool saved = row.IsStop ? Save(config => config.GlobalKillAudioHotkey = key) : SaveClipHotkey(row.Id, key);
        if (saved)
            row.Update(row.Name, key);
        row.SetMessage(Localizer.Instance[saved ? "SetSaved" : "SaveFailed"], !saved);
    }

    private bool SaveClipHotkey(string clipId, string key)
    {
        // An unknown or trashed clip can't take a shortcut and is reported as a failed save.
        if (SoundClipManager.GetClip(clipId, true) is not { } clip)
            return false;
        try
        {
            clip.Hotkey = key;
            SoundClipManager.SaveClip(clip);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Trace.TraceError("Shortcut save failed: {0}", ex.GetType().Name);
            return false;
        }
    }

    // General

    public SettingsOption[] Languages { get; } =
        [new("SetLanguageMac"), new("Language", "Deutsch"), new("Language", "English")];

    public SettingsOption[] Appearances { get; } = [new("SetDark"), new("SetLight")];

    public int SelectedLanguage
    {
        // An unknown stored value gives IndexOf -1 and shows as the first option.
        get => Math.Max(0, Array.IndexOf(LanguageValues, ConfigManager.Config.Language));
        set
        {
            // Negative indexes and the current index are ignored.
            if (value < 0 || value == SelectedLanguage) return;
            Save(config => config.Language = LanguageValues[value]);
            // The language is switched live right after the save.
            Localizer.Instance.ChangeLanguage(LanguageValues[value]);
        }
    }

    public int SelectedAppearance
    {
        get => Math.Max(0, Array.IndexOf(AppearanceValues, ConfigManager.Config.Appearance));
        set { if (value >= 0 && value != SelectedAppearance) Save(config => config.Appearance = AppearanceValues[value]); }
    }

    public void OpenDiagnostics() => WindowManager.OpenDiagnosticsWindow();

    public string? BackupMessage => backupKey is { } key ? Localizer.Instance[key] : null;
    public bool CanBackup => !backupBusy;

    /// <summary>
    /// A new ProfileBackup is built on each use, over the storage manager from the service locator.
    /// </summary>
    private ProfileBackup Backup => new(Locator.Current.GetService<JsonIoManager>()!);

    /// <summary>
    /// busy defaults to false, so every final message also sets CanBackup true again.
    /// </summary>
    private void SetBackup(string key, bool busy = false)
    {
        backupKey = key;
        backupBusy = busy;
        OnPropertyChanged(nameof(BackupMessage));
        OnPropertyChanged(nameof(CanBackup));
    }

    public async Task ExportBackupAsync(Func<Task<string?>> chooseDestination)
    {
        // Nothing starts while a backup runs or when no destination is chosen.
        if (backupBusy || await chooseDestination() is not { } path) return;
        SetBackup("BackupWorking", true);
        try
        {
            await Backup.ExportAsync(path, CancellationToken.None);
            SetBackup("BackupExported");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException or System.Text.Json.JsonException)
        {
            Trace.TraceError("Backup failed: {0}", ex);
            SetBackup("BackupFailed");
        }
    }

    /// <summary>Checks the backup, asks with its clip count, queues it and quits; the next start applies it.</summary>
    public async Task RestoreBackupAsync(Func<Task<string?>> chooseSource, Func<int, Task<bool>> confirm)
    {
        if (backupBusy || await chooseSource() is not { } path) return;
        SetBackup("BackupWorking", true);
        try
        {
            // The prepared restore is disposed when the try block ends, after Queue has marked it
            // queued.
            using var prepared = await Backup.PrepareRestoreAsync(path, CancellationToken.None);
            if (!await confirm(prepared.ClipCount))
            {
                SetBackup("BackupCancelled");
                return;
            }
            // The restore only takes effect when ProfileRestore.ApplyPending runs at the next
            // start, hence the quit after BackupReady.
            ProfileRestore.Queue(Locator.Current.GetService<JsonIoManager>()!.StorageDirectory, prepared);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException or System.Text.Json.JsonException)
        {
            Trace.TraceError("Restore preparation failed: {0}", ex);
            SetBackup("BackupFailed");
            return;
        }
        SetBackup("BackupReady");
        (Avalonia.Application.Current as App)?.Quit();
    }

    // Account

    public string AccountLabel =>
        Locator.Current.GetService<Helpers.Accounts.LicenseManager>()?.Session?.Email ?? Localizer.Instance["AccountSection"];

    public async Task SignOut()
    {
        if (Avalonia.Application.Current is App app)
            await app.SignOutAsync();
        // The label reads the session's email, so it is refreshed after sign-out.
        OnPropertyChanged(nameof(AccountLabel));
    }

    private void DataChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Rows are synced first, so the refresh of every property sees the current rows.
        SyncShortcutRows();
        OnPropertyChanged(string.Empty);
    }

    private void LanguageChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Option labels and row names are localized text, so they are refreshed before the general
        // notification.
        foreach (var option in Languages.Concat(Appearances)) option.RefreshLabel();
        SyncShortcutRows();
        foreach (var row in ShortcutRows) row.Notify();
        OnPropertyChanged(string.Empty);
    }

    public override void Dispose()
    {
        permissionPoll.Stop();
        // Cancelling the capture keeps HotkeysManager from sending combos to a closed window.
        CancelCapture();
        ConfigManager.PropertyChanged -= DataChanged;
        SoundClipManager.PropertyChanged -= DataChanged;
        Localizer.Instance.PropertyChanged -= LanguageChanged;
        base.Dispose();
    }
}
