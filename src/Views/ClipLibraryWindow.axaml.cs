/*
 * Hosts the clip library. The view model is refreshed when the window opens, cleanup is confirmed
 * through a dialog, and the view model is disposed when the window closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Calsara.Controls;
using Calsara.Helpers;
using Calsara.Localization;
using Calsara.ViewModels;

namespace Calsara.Views;

public partial class ClipLibraryWindow : Window
{
    public ClipLibraryWindow()
    {
        InitializeComponent();
        ThemeManager.RegisterWorkspace(this);
        Opened += async (_, _) =>
        {
            // The refresh waits for Opened, so it only runs once the DataContext is in place.
            if (DataContext is ClipLibraryViewModel viewModel) await viewModel.RefreshAsync();
        };
    }

    /// <summary>Cleanup deletes only after a confirmation that lists the files and their total size.</summary>
    private async void Cleanup(object? sender, RoutedEventArgs args)
    {
        // CleanupAsync is given the confirmation function. The dialog body shows the file count
        // and the total size in megabytes: two files of 1048576 and 524288 bytes give 1.5. Each
        // file's name then follows on its own line.
        if (DataContext is ClipLibraryViewModel viewModel)
            await viewModel.CleanupAsync(candidates => MessageDialog.ConfirmAsync(this,
                Localizer.Instance["LibraryCleanupTitle"],
                Localizer.Instance.Format("LibraryCleanupBody", candidates.Count, candidates.Sum(file => file.Bytes) / 1048576.0)
                    + Environment.NewLine + string.Join(Environment.NewLine, candidates.Select(file => Path.GetFileName(file.Path))),
                Localizer.Instance["LibraryCleanupConfirm"]));
    }

    private void CloseWindow(object? sender, RoutedEventArgs args) => Close();

    protected override void OnClosed(EventArgs args)
    {
        (DataContext as ClipLibraryViewModel)?.Dispose();
        base.OnClosed(args);
    }
}
