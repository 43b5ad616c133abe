using Avalonia.Controls;

namespace Calsara.Views;

/// <summary>One tile of the board; its DataContext is a SoundBoardGridItemViewModel.</summary>
public partial class SoundBoardGridItem : UserControl
{
    public SoundBoardGridItem() => InitializeComponent();
}
