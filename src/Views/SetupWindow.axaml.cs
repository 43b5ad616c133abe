/*
 * Hosts the setup guide. Both the close button and a normal window close end in OnClosed, which
 * disposes the SetupViewModel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Calsara.Helpers;
using Calsara.ViewModels;

namespace Calsara.Views;

public partial class SetupWindow : Window
{
    public SetupWindow()
    {
        InitializeComponent();
        ThemeManager.RegisterWorkspace(this);
    }

    private void CloseWindow(object? sender, RoutedEventArgs args) => Close();

    protected override void OnClosed(EventArgs args)
    {
        (DataContext as SetupViewModel)?.Dispose();
        base.OnClosed(args);
    }
}
