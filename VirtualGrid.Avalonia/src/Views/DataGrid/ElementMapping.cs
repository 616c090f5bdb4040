/*
 * Describes which controls to create for one column type's cells, group rows and optional header,
 * and registers that description with ElementMappings when Map is called. The struct is immutable:
 * each With method returns a modified copy through a `with` expression, so calls are chained from
 * Create and finished with Map.
 */
using System;
using Avalonia.Controls;
using static VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes;
using VirtualGrid.Avalonia.Views.DataGrid.Cells;

namespace VirtualGrid.Avalonia.Views.DataGrid;

public readonly record struct ElementMapping()
{
    public static ElementMapping Create<TColumnType>()
    {
        return new ElementMapping { ColumnType = typeof(TColumnType) };
    }

    private Type ColumnType { get; init; } = typeof(TextColumn);
    private Type? HeaderViewType { get; init; }
    private Type GroupViewType { get; init; } = typeof(TextCellView);
    private Type CellViewType { get; init; } = typeof(TextCellView);

    /// <summary>
    /// A null header factory means no header entry is created, because ElementMappings only builds
    /// a header registration when both the header type and the factory are set.
    /// </summary>
    private Func<Control>? HeaderViewFactory { get; init; }
    private Func<Control> GroupViewFactory { get; init; } = () => new TextCellView();
    private Func<Control> CellViewFactory { get; init; } = () => new TextCellView();

    public ElementMapping WithHeader<TViewType>()
        where TViewType : Control, new()
    {
        return this with
        {
            HeaderViewType = typeof(TViewType),
            HeaderViewFactory = () => new TViewType()
        };
    }

    public ElementMapping WithGroup<TViewType>()
        where TViewType : Control, new()
    {
        return this with
        {
            GroupViewType = typeof(TViewType),
            GroupViewFactory = () => new TViewType()
        };
    }

    public ElementMapping WithCell<TViewType>()
        where TViewType : Control, new()
    {
        return this with
        {
            CellViewType = typeof(TViewType),
            CellViewFactory = () => new TViewType()
        };
    }

    /// <summary>
    /// If the column type is already mapped, and this mapping sets a header but leaves cell and
    /// group at TextCellView, ElementMappings replaces only the header and keeps the existing cell
    /// and group views.
    /// </summary>
    public void Map()
    {
        ElementMappings.MapCustomCellView(ColumnType,
            GroupViewType, GroupViewFactory,
            HeaderViewType, HeaderViewFactory,
            CellViewType, CellViewFactory);
    }
}
