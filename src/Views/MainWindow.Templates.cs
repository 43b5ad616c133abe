/*
 * Builds controls in code: an entry row showing a position, a trimmed name and a remove button, a
 * board panel of equal cells, and a board item. The builders only create controls and set up
 * bindings, and each call returns a new control. Every binding resolves against the control's
 * DataContext, so that object must expose the bound property names.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Calsara.Views
{
    public partial class MainWindow : Window
    {
        private static Control BuildEntryRow()
        {
            // The first column is a fixed 28 pixels for the position caption, the star column
            // takes all remaining width for the name, and the auto column sizes itself to the
            // remove button.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(28, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                },
                Margin = new Thickness(0, 4, 0, 4)
            };

            var caption = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            caption.Bind(TextBlock.TextProperty, new Binding("Position"));
            caption.Classes.Add("caption");
            grid.Children.Add(caption);

            // The ellipsis stops a long name at the edge of the star column, so the remove button
            // keeps its place.
            var title = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(title, 1);
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            grid.Children.Add(title);

            // The 32-by-32 minimum keeps a usable hit area even though the content is one small
            // glyph.
            var removeButton = new Button
            {
                MinWidth = 32,
                MinHeight = 32,
                Content = new TextBlock
                {
                    Text = "×",
                    FontSize = 18
                }
            };
            Grid.SetColumn(removeButton, 2);
            removeButton.Classes.Add("icon");
            removeButton.Bind(Button.CommandProperty, new Binding("Remove"));
            // The button shows only a glyph, so the bound RemoveLabel gives screen readers its
            // name, and the tooltip reuses the same text.
            removeButton.Bind(AutomationProperties.NameProperty, new Binding("RemoveLabel"));
            removeButton.Bind(ToolTip.TipProperty, new Binding("RemoveLabel"));
            grid.Children.Add(removeButton);

            return grid;
        }

        private static Control BuildBoardPanel()
        {
            // A row or column count of zero lets the UniformGrid work that count out from how many
            // children it has.
            var panel = new UniformGrid();
            panel.Bind(UniformGrid.RowsProperty, new Binding("GridRows"));
            panel.Bind(UniformGrid.ColumnsProperty, new Binding("GridColumns"));
            return panel;
        }

        private static Control BuildBoardItem()
        {
            // Each call returns a new instance, so no item is shared between containers.
            return new SoundBoardGridItem();
        }
    }
}
