/*
 * Keeps at most one open window per string key: Show activates the window already under a key, or
 * else creates, records and shows one, and removes the key when that window closes. The public
 * methods choose the keys, so settings and setup are single windows while editors and libraries
 * get one per clip, tile or destination.
 */
using Avalonia.Controls;
using Calsara.Controls;
using Calsara.ViewModels;
using Calsara.Views;

namespace Calsara.Helpers;

/// <summary>Opens the program's windows; a window already open is brought forward instead.</summary>
public sealed class WindowManager
{
    private readonly Dictionary<string, Window> open = new(StringComparer.Ordinal);

    private T Show<T>(string key, Func<T> create) where T : Window
    {
        if (open.TryGetValue(key, out var existing))
        {
            existing.Activate();
            // The cast assumes every use of a key creates the same window type.
            return (T)existing;
        }
        var window = create();
        open[key] = window;
        window.Closed += (_, _) => open.Remove(key);
        window.Show();
        return window;
    }

    public void OpenSettingsWindow() => OpenSettings(SettingsSection.Board);

    public void OpenHotkeysWindow() => OpenSettings(SettingsSection.Shortcuts);

    public void OpenAccountSettingsWindow() => OpenSettings(SettingsSection.Account);

    /// <summary>
    /// All three settings entry points share the "settings" window; the section is set even on an
    /// existing window, so it switches to the one asked for.
    /// </summary>
    private void OpenSettings(SettingsSection section) =>
        ((SettingsViewModel)Show("settings", () => new SettingsWindow { DataContext = new SettingsViewModel() }).DataContext!).Section = (int)section;

    public void OpenSetupWindow(bool forCallTest)
    {
        var setup = (SetupViewModel)Show("setup", () => new SetupWindow { DataContext = new SetupViewModel() }).DataContext!;
        if (forCallTest)
            setup.ShowCallTest();
    }

    public void OpenEditSoundClipWindow(string id) =>
        Show("edit:" + id, () => new EditSoundClipWindow { DataContext = new EditSoundClipViewModel(id, null) });

    /// <summary>The editor for a new clip that goes onto this tile.</summary>
    public void OpenNewSoundClipWindow(int row, int column) =>
        Show($"new:{row}:{column}", () => new EditSoundClipWindow { DataContext = new EditSoundClipViewModel(null, (row, column)) });

    /// <summary>
    /// The key uses the tuple's text, as in "library:(2, 3)", and is just "library:" when there is
    /// no destination.
    /// </summary>
    public void OpenClipLibraryWindow((int Row, int Column)? destination) =>
        Show("library:" + destination, () => new ClipLibraryWindow { DataContext = new ClipLibraryViewModel(destination) });

    public void OpenDiagnosticsWindow() =>
        Show("diagnostics", () => new DiagnosticsWindow { DataContext = new DiagnosticsViewModel() });

    public void ShowErrorString(string message) => MessageDialog.Notice(message).Show();
}
