/*
 * Supplies CustomCell instances for one column of a custom column type and reuses disposed cells
 * from a stack pool. New cells are built from the column type, the value getter and the property
 * name. Each CreateCell call initialises the cell with the row, with settings and header taken
 * from a ColumnHeaderViewModel header or defaults, and with ReturnToPool as the callback that puts
 * the cell back into the pool.
 */
using Avalonia.Controls;
using Avalonia.Controls.Presentation;
using Avalonia.Controls.Models.TreeDataGrid;
using System;
using System.Collections.Generic;
using TreeDataGridCore.Models;
using VirtualGrid.Avalonia.TreeDataGridSupport.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;

namespace VirtualGrid.Avalonia.TreeDataGridSupport.Columns;

public sealed class CustomColumn<TCellKey, TModel, TValue> : CellColumnBase<TModel>
    where TModel : class
{
    private readonly Stack<CustomCell<TCellKey, TModel, TValue>> _cellPool = new();

    private readonly ICustomColumnType _columnType;

    /// <summary>
    /// Passed to every new cell at construction, so pooled cells keep using the same getter.
    /// </summary>
    private readonly Func<TModel, TValue> _getter;

    private readonly string? _propertyName;

    public CustomColumn(
        ICustomColumnType columnType,
        object header,
        Func<TModel, TValue> valueSelector,
        string propertyName,
        GridLength? width,
        CellColumnOptions options)
        : base(header, width, options ?? new CellColumnOptions())
    {
        _columnType = columnType ?? throw new ArgumentNullException(nameof(columnType));
        _getter = valueSelector ?? throw new ArgumentNullException(nameof(valueSelector));
        _propertyName = propertyName;
    }

    public override ICell CreateCell(IRow<TModel> row)
    {
        var cell = _cellPool.Count > 0
                       ? _cellPool.Pop()
                       : new CustomCell<TCellKey, TModel, TValue>(_columnType, _getter, _propertyName);

        // Both the settings and the header view model come from the header only when it is a
        // ColumnHeaderViewModel.
        var columnSettings = Header is ColumnHeaderViewModel columnHeader ?
                                 columnHeader.ColumnSettings :
                                 null;

        ColumnHeaderViewModel? columnHeaderViewModel = null;

        if (Header is ColumnHeaderViewModel extendedModel)
        {
            columnSettings          = extendedModel.ColumnSettings;
            columnHeaderViewModel   = extendedModel;
        }

        // Default settings cover headers of any other type, so Initialise always receives non-null
        // settings.
        columnSettings ??= new StandardColumnSettingsViewModel();
        
        cell.Initialise(ReturnToPool, row, columnSettings, columnHeaderViewModel);
        return cell;
    }

    /// <summary>
    /// Cells pushed here are popped by a later CreateCell and re-initialised for the new row.
    /// </summary>
    private void ReturnToPool(CustomCell<TCellKey, TModel, TValue> cell)
    {
        _cellPool.Push(cell);
    }
}
