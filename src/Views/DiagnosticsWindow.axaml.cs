/*
 * Shows a diagnostics report from a DiagnosticsViewModel set as DataContext, generating it once
 * the window opens. The copy and save buttons pass ShareAsync a callback that delivers the report
 * text and returns whether it was delivered. Closing the window disposes the view model.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Calsara.Helpers;
using Calsara.Localization;
using Calsara.ViewModels;
using Avalonia.Platform.Storage;

namespace Calsara.Views;

public partial class DiagnosticsWindow : Window
{
    public DiagnosticsWindow()
    {
        InitializeComponent();
        ThemeManager.RegisterWorkspace(this);
        // Fitting and generation wait for Opened; any other DataContext type skips generation.
        Opened += async (_, _) =>
        {
            WindowSizing.FitWorkingArea(this);
            if (DataContext is DiagnosticsViewModel viewModel) await viewModel.GenerateAsync();
        };
    }

    private async void CopyReport(object? sender, RoutedEventArgs args)
    {
        if (DataContext is DiagnosticsViewModel viewModel)
            await viewModel.ShareAsync(async report =>
            {
                // A null Clipboard throws instead of returning false, so this failure reaches
                // ShareAsync as an exception.
                await (Clipboard ?? throw new InvalidOperationException("Clipboard unavailable.")).SetTextAsync(report);
                return true;
            });
    }

    private async void SaveReport(object? sender, RoutedEventArgs args)
    {
        if (DataContext is DiagnosticsViewModel viewModel)
            await viewModel.ShareAsync(async report =>
            {
                var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = Localizer.Instance["DiagnosticsSave"],
                    SuggestedFileName = "CALSARA-diagnostics.txt",
                    DefaultExtension = "txt",
                    ShowOverwritePrompt = true
                });
                var path = file?.TryGetLocalPath();
                // A cancelled picker, or a file without a local path, returns false and nothing is
                // written.
                if (path == null) return false;
                // Task.Run keeps the file write off the UI thread.
                await Task.Run(() => ProfileBackup.WritePrivate(path, report));
                return true;
            });
    }

    private void Support(object? sender, RoutedEventArgs args) => AppHelp.OpenSupport(this);

    private void CloseWindow(object? sender, RoutedEventArgs args) => Close();

    /// <summary>
    /// The view model is disposed before base.OnClosed runs.
    /// </summary>
    protected override void OnClosed(EventArgs args)
    {
        (DataContext as DiagnosticsViewModel)?.Dispose();
        base.OnClosed(args);
    }
}
