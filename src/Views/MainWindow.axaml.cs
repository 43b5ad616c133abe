/*
 * Builds the board's panel and item templates in code and forwards two sizes to the view model:
 * the window's size to UpdatePresentation and the board scroll area's size to UpdateGridViewport.
 * It also refreshes the account label when the window opens and disposes the view model on close.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Calsara.Helpers;
using Calsara.ViewModels;

namespace Calsara.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        ThemeManager.RegisterWorkspace(this);
        // The template builds a new panel each time the list asks for one.
        main_Board.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildBoardPanel());
        main_Board.ItemTemplate = new FuncDataTemplate<SoundBoardGridItemViewModel>((_, _) => BuildBoardItem());
        main_Queue.ItemTemplate = new FuncDataTemplate<QueuedClipViewModel>((_, _) => BuildEntryRow());
        SizeChanged += (_, args) => ViewModel?.UpdatePresentation(args.NewSize.Width, args.NewSize.Height);
        main_BoardScroll.SizeChanged += (_, args) => ViewModel?.UpdateGridViewport(args.NewSize.Width, args.NewSize.Height);
        Opened += (_, _) => ViewModel?.RefreshAccountLabel();
    }

    /// <summary>
    /// This is null until the DataContext is set, so size events that arrive earlier are dropped.
    /// </summary>
    private MainWindowViewModel? ViewModel => DataContext as MainWindowViewModel;

    protected override void OnClosed(EventArgs args)
    {
        ViewModel?.Dispose();
        base.OnClosed(args);
    }
}
