/*
 * Declares cell identity; GroupRecycleKey defaults to RecycleKey plus ":Group".
 */
using System;

namespace VirtualGrid.Avalonia.TreeDataGridSupport.Cells;

public interface IAutoCell
{
    Type GridType { get; }
    string ColumnKey { get; }

    string RecycleKey { get; }

    string GroupRecycleKey => RecycleKey + ":Group";
}
