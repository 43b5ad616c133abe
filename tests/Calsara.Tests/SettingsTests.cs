/*
 * Tests for the settings view model and its effect on other open views. Resizing the board through
 * SettingsViewModel is seen at once by a MainWindowViewModel created earlier, and clips that fall
 * off the board stay in the library. A language change applies live to the shared Localizer and is
 * saved to options.json, and open editor and setup windows redraw their texts in both languages.
 * The language tests switch back to English in finally blocks, because the Localizer instance is
 * shared across tests.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Calsara.Helpers;
using Calsara.Localization;
using Calsara.ViewModels;
using Calsara.Views;
using static Calsara.Tests.TestSupport;

namespace Calsara.Tests;

public class SettingsTests
{
    [AvaloniaFact]
    public void BoardResizeRebuildsTheMainBoardAndKeepsTheClipsInTheLibrary()
    {
        string storage = FreshStorage();
        // The clip sits on the bottom-right tile of the default five-by-five board.
        var clip = AddClip("Corner", Wav(storage, 0.1), (4, 4));
        var main = new MainWindowViewModel();
        var settings = new SettingsViewModel();
        Assert.True(settings.GridPreview[4].Cells[4].Occupied);

        // One row fewer and one column more give 4 by 6, or 24 tiles; the corner clip's row is
        // gone, so no preview cell is occupied, yet the clip still exists.
        settings.FewerRows();
        settings.MoreColumns();
        Assert.Equal((4, 6, 24), (main.GridRows, main.GridColumns, main.GridItems.Count));
        Assert.Equal(Localizer.Instance.Format("SetTileCount", 24), settings.TileCount);
        Assert.DoesNotContain(settings.GridPreview.SelectMany(row => row.Cells), cell => cell.Occupied);
        Assert.NotNull(Get<SoundClipManager>().GetClip(clip.Id, true));

        // Twelve more rows than the current four go past the limit, and Rows stops at
        // Config.MaximumGridSize.
        for (int i = 0; i < 12; i++) settings.MoreRows();
        Assert.Equal(Models.Config.MaximumGridSize, settings.Rows);
        // With auto-scaling off, the board's fixed width is 156 per column: 6 × 156 = 936.
        settings.AutoScaleTilesToWindow = false;
        Assert.Equal(6 * 156, main.FixedGridWidth);
        main.Dispose();
        settings.Dispose();
    }

    [AvaloniaFact]
    public void LanguageOptionSwitchesTextsLiveAndIsSaved()
    {
        string storage = FreshStorage();
        var settings = new SettingsViewModel();
        var labels = new List<string?>();
        // When the language switches, only the Label of the first language option is expected to
        // change.
        settings.Languages[0].PropertyChanged += (_, args) => labels.Add(args.PropertyName);
        try
        {
            // In this list, index 1 is German and index 2 English; the choice is written to
            // options.json at once.
            settings.SelectedLanguage = 1;
            Assert.Equal("de", Localizer.Instance.Language);
            Assert.Equal("Deutsch", settings.Languages[1].Label);
            Assert.Equal(["Label"], labels);
            Assert.Contains("\"Language\": \"de\"", File.ReadAllText(Path.Combine(storage, "options.json")));
            settings.SelectedLanguage = 2;
            Assert.Equal("Settings", Localizer.Instance["SettingsTitle"]);
        }
        finally
        {
            Localizer.Instance.ChangeLanguage("en");
            settings.Dispose();
        }
    }

    [AvaloniaFact]
    public async Task AnOpenEditorAndSetupFollowTheLanguage()
    {
        FreshStorage();
        var editor = new EditSoundClipViewModel(null, (0, 0));
        Window[] windows = [new EditSoundClipWindow { DataContext = editor }, new SetupWindow { DataContext = new SetupViewModel() }];
        foreach (var window in windows) window.Show();
        // Saving the empty new-clip form puts its not-ready message on screen next to the setup
        // window.
        await editor.SaveAsync();
        // The editor window's title is included, because the new-clip title is shown there.
        IEnumerable<string?> Shown() => windows.SelectMany(window => window.GetVisualDescendants().OfType<TextBlock>())
            .Select(text => text.Text).Append(windows[0].Title);
        try
        {
            foreach (string language in new[] { "de", "en" })
            {
                // German first, then English; UI jobs are run after each switch so the bindings
                // update before the texts are checked.
                Localizer.Instance.ChangeLanguage(language);
                Dispatcher.UIThread.RunJobs();
                Assert.All(["NewClipTitle", "ClipNotReady", "SetupNavProfile", "SetupNavTest", "ProfileOtherProgram", "ProfileNoSelection"],
                    key => Assert.Contains(Localizer.Instance[key], Shown()));
            }
        }
        finally
        {
            Localizer.Instance.ChangeLanguage("en");
            foreach (var window in windows) window.Close();
        }
    }
}
