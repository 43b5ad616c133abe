/*
 * Code-behind for a settings window. The constructor builds the item templates for a grid preview
 * and two option lists in code, and listens to key events early so that a shortcut capture keeps
 * its key. Button handlers pass their work to the SettingsViewModel held in DataContext. The
 * window only supplies the file pickers and a confirmation dialog. Closing the window disposes
 * that view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Calsara.Controls;
using Calsara.Helpers;
using Calsara.Localization;
namespace Calsara.Views;
using Calsara.ViewModels;
public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        ThemeManager.RegisterWorkspace(this);
        settings_Preview.ItemTemplate = new FuncDataTemplate<GridPreviewRow>((_, _) => BuildCellRow());
        settings_Language.ItemTemplate = new FuncDataTemplate<SettingsOption>((_, _) => BuildLabel());
        settings_Appearance.ItemTemplate = new FuncDataTemplate<SettingsOption>((_, _) => BuildLabel());
        // The tunnel strategy gives the window each key event before the focused control sees it,
        // so setting Handled here keeps the key field from reacting.
        AddHandler(KeyDownEvent, KeepKeyForCapture, RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, KeepKeyForCapture, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// This is null when DataContext is not a SettingsViewModel, and then every handler below does
    /// nothing.
    /// </summary>
    private SettingsViewModel? ViewModel => DataContext as SettingsViewModel;

    /// <summary>The key a capture took, until its release.</summary>
    private Key? capturedKey;

    /// <summary>
    /// A key pressed while its row captures goes to the capture alone: the focused key field takes
    /// neither the press nor the release (Space clicks on key-up) and starts no new capture.
    /// </summary>
    private void KeepKeyForCapture(object? sender, KeyEventArgs args)
    {
        if (args.RoutedEvent == KeyDownEvent && (args.Source as Control)?.DataContext is ShortcutRow { IsCapturing: true })
            capturedKey = args.Key;
        // Keys other than the captured one pass through, because Handled is only OR'd in on a
        // match. Example: a row is capturing and Space goes down, so capturedKey becomes Space and
        // both the press and the release are handled. The release then clears capturedKey.
        args.Handled |= args.Key == capturedKey;
        if (args.RoutedEvent == KeyUpEvent && args.Key == capturedKey)
            capturedKey = null;
    }

    private async void ExportBackup(object? sender, RoutedEventArgs args)
    {
        if (ViewModel is { } viewModel)
            await viewModel.ExportBackupAsync(async () => (await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = Localizer.Instance["BackupExport"],
                SuggestedFileName = "CALSARA-backup.zip",
                DefaultExtension = "zip",
                ShowOverwritePrompt = true
            }))?.TryGetLocalPath());
    }

    private async void RestoreBackup(object? sender, RoutedEventArgs args)
    {
        if (ViewModel is { } viewModel)
            await viewModel.RestoreBackupAsync(
                async () => (await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = Localizer.Instance["BackupRestore"] }))
                    .FirstOrDefault()?.TryGetLocalPath(),
                count => MessageDialog.ConfirmAsync(this, Localizer.Instance["BackupRestore"],
                    Localizer.Instance.Format("BackupConfirm", count), Localizer.Instance["BackupRestoreAndQuit"]));
    }

    private void CaptureShortcut(object? sender, RoutedEventArgs args)
    {
        // The row comes from the DataContext of the clicked control, which is the ShortcutRow its
        // template is bound to. Other senders are ignored.
        if ((sender as Control)?.DataContext is ShortcutRow row) ViewModel?.Capture(row);
    }

    private void RemoveShortcut(object? sender, RoutedEventArgs args)
    {
        if ((sender as Control)?.DataContext is ShortcutRow row) ViewModel?.RemoveShortcut(row);
    }

    private void CloseWindow(object? sender, RoutedEventArgs args) => Close();

    protected override void OnClosed(EventArgs args)
    {
        // The view model in DataContext, if there is one, is disposed when the window closes.
        ViewModel?.Dispose();
        base.OnClosed(args);
    }

    private static ItemsControl BuildCellRow()
    {
        var row = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal }),
            ItemTemplate = new FuncDataTemplate<GridCell>((cell, _) => BuildCell())
        };
        // Each preview row binds its Cells to an inner horizontal list, so the cells of one row
        // run left to right.
        row.Bind(ItemsControl.ItemsSourceProperty, new Binding("Cells"));
        return row;
    }

    private static Border BuildCell()
    {
        var border = new Border();
        border.Classes.Add("cell");
        // The "on" class is added while Occupied is true and removed when false, so styles selecting
        // Border.cell.on apply only to lit cells.
        border.BindClass("on", new Binding("Occupied"), null);
        return border;
    }

    private static TextBlock BuildLabel()
    {
        var label = new TextBlock();
        // This label serves both the language list and the appearance list, and shows each
        // option's Label.
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        return label;
    }
}
