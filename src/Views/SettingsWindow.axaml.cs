using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Calsara.Controls;
namespace Calsara.Views;
using Calsara.ViewModels;
public partial class SettingsWindow : Window
{
    private static ItemsControl BuildCellRow()
    {
        var row = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal }),
            ItemTemplate = new FuncDataTemplate<GridCell>((cell, _) => BuildCell())
        };
        // Relative binding resolves against the row's DataContext, which must expose Cells.
        row.Bind(ItemsControl.ItemsSourceProperty, new Binding("Cells"));
        return row;
    }

    private static Border BuildCell()
    {
        var border = new Border();
        border.Classes.Add("cell");
        // The "on" class is added while IsOn is true and removed when false, so styles selecting
        // Border.cell.on apply only to lit cells.
        border.BindClass("on", new Binding("IsOn"), null);
        return border;
    }

    private static TextBlock BuildLabel()
    {
        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        return label;
    }
}
