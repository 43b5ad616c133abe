/*
 * Edits a sound clip. The file picker fills in the view model's audio path. Save closes the window
 * only when SaveAsync reports success, and shows any leftover message as a notice first. Closing
 * the window disposes the view model.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Calsara.Helpers;
using Calsara.Localization;
using Calsara.ViewModels;

namespace Calsara.Views;

public partial class EditSoundClipWindow : Window
{
    public EditSoundClipWindow()
    {
        InitializeComponent();
        ThemeManager.RegisterWorkspace(this);
    }

    private EditSoundClipViewModel? ViewModel => DataContext as EditSoundClipViewModel;

    private async void ChooseFile(object? sender, RoutedEventArgs args)
    {
        try
        {
            // A cancelled picker returns an empty list, which the check below ignores.
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = Localizer.Instance["FileSelect"] });
            // A picked item with no local path, or a window without this view model, leaves the
            // path unchanged.
            if (files.Count > 0 && files[0].TryGetLocalPath() is { } path && ViewModel is { } viewModel)
                viewModel.AudioFilePath = path;
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
        {
            // Only these two exception types are caught. They are logged by type name and reported
            // to the user.
            Trace.TraceWarning("File picker failed: {0}", ex.GetType().Name);
            Locator.Current.GetService<WindowManager>()?.ShowErrorString(Localizer.Instance["FilePickerFailed"]);
        }
    }

    private async void Save(object? sender, RoutedEventArgs args)
    {
        // A failed save keeps the window open.
        if (ViewModel is { } viewModel && await viewModel.SaveAsync())
        {
            // A message that remains after a successful save is shown as a notice before the
            // window closes.
            if (viewModel.Message is { } notice)
                Locator.Current.GetService<WindowManager>()?.ShowErrorString(notice);
            Close();
        }
    }

    private void Cancel(object? sender, RoutedEventArgs args) => Close();

    protected override void OnClosed(EventArgs args)
    {
        ViewModel?.Dispose();
        base.OnClosed(args);
    }
}
