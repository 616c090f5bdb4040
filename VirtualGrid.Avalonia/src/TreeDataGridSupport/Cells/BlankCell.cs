/*
 * A TreeDataGridCell subclass with no members of its own, which gives a distinct cell control
 * type.
 */
using Avalonia.Controls.Primitives;

namespace VirtualGrid.Avalonia.TreeDataGridSupport.Cells;

public class BlankCell : TreeDataGridCell
{
}
