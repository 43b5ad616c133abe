/*
 * Two immutable holders for a grid preview: a cell that is either occupied or not, and a row
 * wrapping a list of those cells.
 */
using System.Collections.Generic;

namespace Calsara.ViewModels
{
    public sealed class GridCell
    {
        public GridCell(bool occupied) => Occupied = occupied;
        public bool Occupied { get; }
    }

    public sealed class GridPreviewRow
    {
        public GridPreviewRow(List<GridCell> cells) => Cells = cells;
        public List<GridCell> Cells { get; }
    }
}
