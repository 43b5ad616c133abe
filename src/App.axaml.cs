/*
 * Starts the desktop application: it creates the storage folder, attaches the diagnostic log to
 * tracing, applies any pending profile restore, registers the shared services in Splat, loads the
 * language preference and opens the main window. ApplyPending returns a localization key or null.
 * When it returns a key, that message is shown as an error once the main window has opened.
 * Restart, Quit and SignOutAsync act on the running desktop lifetime and the registered licence
 * manager.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Calsara.Helpers;
using Calsara.Helpers.Accounts;
using Calsara.Helpers.Audio;
using Calsara.Localization;
using Calsara.Native.Hotkeys;
using Calsara.ViewModels;
using Calsara.Views;

namespace Calsara;

public partial class App : Application
{
    /// <summary>The user's application-data folder + CALSARA.</summary>
    public static string StorageDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "CALSARA");

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        string storage = StorageDirectory;
        Directory.CreateDirectory(storage);
        // From here on, every traced error and warning is appended to diagnostics.log in the
        // storage folder.
        Trace.Listeners.Add(new DiagnosticLog(storage));
        // A restore queued by the last run replaces the files before anything reads them.
        string? restored = ProfileRestore.ApplyPending(storage);
        // ConfigManager's constructor reads options.json, so registration has to come after the
        // restore has replaced the files.
        RegisterServices(storage);
        Localizer.Instance.LoadPreference(storage);
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            desktop.MainWindow = CreateMainWindow();
            // The notice waits for Opened so the error has a shown main window to appear over;
            // restored holds a localization key, not display text.
            if (restored is not null)
                desktop.MainWindow.Opened += (_, _) => Locator.Current.GetService<WindowManager>()!.ShowErrorString(Localizer.Instance[restored]);
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Registers the services in Splat, on the given storage folder.</summary>
    internal static void RegisterServices(string storage)
    {
        // A single JsonIoManager serves both the config and the clip managers, so both read and
        // write the same storage folder.
        var json = new JsonIoManager(storage);
        var config = new ConfigManager(json);
        var clips = new SoundClipManager(json);
        var engine = new MSoundEngine(config);
        var keyboard = new SharpKeyboardHook();
        var windows = new WindowManager();
        var license = new LicenseManager(new LicenseServer());
        var resolver = Locator.CurrentMutable;
        resolver.RegisterConstant(json);
        resolver.RegisterConstant(config);
        resolver.RegisterConstant(clips);
        resolver.RegisterConstant<ISoundEngine>(engine);
        resolver.RegisterConstant<IKeyboardHook>(keyboard);
        // HotkeysManager receives the same instances that are registered here, so hotkeys work on
        // the shared config, clips, engine and window manager.
        resolver.RegisterConstant(new HotkeysManager(keyboard, config, clips, engine, windows));
        resolver.RegisterConstant(windows);
        resolver.RegisterConstant(license);
        resolver.RegisterConstant(new BlackHoleSetup(engine));
        // The result of Start, which tells whether the listener runs, is ignored here.
        keyboard.Start();
        // The handler is subscribed before StartAsync, so the SessionChanged raised when the first
        // session arrives already updates the label.
        license.SessionChanged += (_, _) => RefreshAccountLabel();
        // Not awaited: start-up continues while the session is fetched, and a fault of this task
        // is not observed here.
        _ = license.StartAsync();
    }

    internal MainWindow CreateMainWindow() => new() { DataContext = new MainWindowViewModel() };

    /// <summary>
    /// Reaches the main window's view model through the current lifetime. Each step is
    /// null-checked, so a session change that arrives before the window exists does nothing.
    /// </summary>
    private static void RefreshAccountLabel() =>
        ((Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.DataContext as MainWindowViewModel)?.RefreshAccountLabel();

    /// <summary>Starts the program anew and ends this one.</summary>
    public void Restart()
    {
        // Without a known executable path the program only quits. The first command-line argument
        // is skipped and the rest are passed on to the new process.
        if (Environment.ProcessPath is { } path)
            Process.Start(path, Environment.GetCommandLineArgs().Skip(1));
        Quit();
    }

    /// <summary>
    /// Does nothing when the application is not running under a classic desktop lifetime.
    /// </summary>
    public void Quit() => (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();

    /// <summary>Signs out; the session change refreshes the account label.</summary>
    public Task SignOutAsync() => Locator.Current.GetService<LicenseManager>()!.SignOutAsync();
}
