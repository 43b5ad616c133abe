/*
 * Tests for application start-up and the main window. Open asks the running App to create its main
 * window, shows it and runs pending UI jobs so the tiles exist before they are inspected. The
 * tests cover the default storage folder and five-by-five board, a saved two-by-three board with
 * its queue display, a start with a fresh XDG_CONFIG_HOME that also logs a restore request it
 * cannot read, and the background brush of notices in dark and light themes.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Calsara.Helpers;
using Calsara.ViewModels;
using Calsara.Views;
using static Calsara.Tests.TestSupport;

namespace Calsara.Tests;

public class StartTests
{
    private static MainWindow Open()
    {
        var window = ((App)Application.Current!).CreateMainWindow();
        window.Show();
        // Running pending jobs lets the tiles' bindings settle before the caller walks the visual
        // tree.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    [AvaloniaFact]
    public void StartMakesTheStorageFolderAndOpensTheDefaultBoard()
    {
        // App's start made the application-data folder + CALSARA; other tests may since have
        // registered the services elsewhere, so they are registered there again.
        Assert.True(Directory.Exists(App.StorageDirectory));
        App.RegisterServices(App.StorageDirectory);
        var window = Open();
        // The default board has 25 tiles.
        Assert.Equal(25, window.GetVisualDescendants().OfType<SoundBoardGridItem>().Count());
        window.Close();
    }

    [AvaloniaFact]
    public async Task MainWindowShowsTheSavedBoardAndTheQueue()
    {
        string storage = FreshStorage();
        EditConfig(config => { config.GridRows = 2; config.GridColumns = 3; });
        var first = AddClip("First", Wav(storage, 2, "a.wav"), (0, 0));
        var second = AddClip("Second", Wav(storage, 1, "b.wav", 2), (1, 2));
        var window = Open();
        var tiles = window.GetVisualDescendants().OfType<SoundBoardGridItem>().ToList();
        // Two rows by three columns give 6 tiles, and the clip at row 1, column 2 is on the last
        // one.
        Assert.Equal(6, tiles.Count);
        Assert.Equal("First", ((SoundBoardGridItemViewModel)tiles[0].DataContext!).Label);

        var engine = Get<ISoundEngine>();
        ((SoundBoardGridItemViewModel)tiles[0].DataContext!).AddToQueue();
        ((SoundBoardGridItemViewModel)tiles[5].DataContext!).AddToQueue();
        // Queuing First and then Second starts First at once, so the queue holds only Second,
        // shown with a two-digit position.
        await Until(() => engine.CurrentlyPlaying.Contains(first));
        var viewModel = (MainWindowViewModel)window.DataContext!;
        var row = Assert.Single(viewModel.QueueEntries);
        Assert.Equal(("01", "Second"), (row.Position, row.Name));
        Dispatcher.UIThread.RunJobs();
        // The queued clip's name is drawn as a TextBlock with no style classes.
        Assert.Contains(window.GetVisualDescendants().OfType<Avalonia.Controls.TextBlock>(), text => text.Text == "Second" && text.Classes.Count == 0);
        // Removing the row takes the clip out of the engine's queue, and Reset stops First before
        // the window closes.
        row.Remove();
        Assert.Empty(engine.Queued);
        engine.Reset();
        window.Close();
    }

    [AvaloniaFact]
    public void AStartWithoutAConfigFolderMakesItAndLogsARestoreItCouldNotApply()
    {
        string home = Path.Combine(NewFolder(), ".config");
        // Pointing XDG_CONFIG_HOME at a folder that does not exist yet makes start-up create it
        // with CALSARA inside.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        ((App)Application.Current!).OnFrameworkInitializationCompleted();
        Assert.Equal(Path.Combine(home, "CALSARA"), App.StorageDirectory);
        Assert.True(Directory.Exists(App.StorageDirectory));

        // A restore request holding an unfinished JSON object is not applied, and the next start
        // writes a note about it to the diagnostic log.
        File.WriteAllText(Path.Combine(App.StorageDirectory, ProfileRestore.RequestFile), "{");
        ((App)Application.Current!).OnFrameworkInitializationCompleted();
        Assert.Contains("Restore was not applied", File.ReadAllText(Path.Combine(App.StorageDirectory, DiagnosticLog.FileName)));
    }

    [AvaloniaFact]
    public void NoticesTakeTheWindowBrushInBothAppearances()
    {
        // For each theme variant, the notice's background must equal the app's CALSARA-BgBrush
        // resource.
        var notice = Controls.MessageDialog.Notice("Grid full");
        notice.Show();
        foreach (var variant in new[] { Avalonia.Styling.ThemeVariant.Dark, Avalonia.Styling.ThemeVariant.Light })
        {
            notice.RequestedThemeVariant = variant;
            Application.Current!.TryGetResource("CALSARA-BgBrush", variant, out var brush);
            Assert.Equal(brush, notice.Background);
        }
        notice.Close();
    }
}
