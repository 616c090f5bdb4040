/*
 * Supplies AutoCell instances for one column and keeps disposed cells in a stack to reuse. Each
 * new cell gets the column's grid type and key. On every CreateCell the cell is initialised with
 * the row, with settings and header taken from the column header when it is a
 * ColumnHeaderViewModel, and with ReturnToPool as the callback it invokes when disposed.
 */
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Presentation;
using System;
using System.Collections.Generic;
using TreeDataGridCore.Models;
using VirtualGrid.Avalonia.TreeDataGridSupport.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;

namespace VirtualGrid.Avalonia.TreeDataGridSupport.Columns;

public sealed class AutoColumn<TModel, TValue> : CellColumnBase<TModel>
    where TModel : class
{
    private readonly Stack<AutoCell<TModel>> _cellPool = new();

    private readonly string _columnKey;

    private readonly Type _gridType;

    public AutoColumn(
        object header,
        Func<TModel, TValue> valueSelector,
        string propertyName,
        GridLength? width,
        CellColumnOptions options,
        Type gridType,
        string customColumnKey) : base(header, width, options ?? new CellColumnOptions())
    {
        ArgumentNullException.ThrowIfNull(valueSelector);

        _gridType = gridType ?? typeof(TModel);
        // Key precedence is custom key, then property name, then "Value", and every cell this
        // column builds carries the same key.
        _columnKey = customColumnKey ?? propertyName ?? "Value";
    }

    public override ICell CreateCell(IRow<TModel> row)
    {
        // The most recently returned cell is reused first; Initialise then resets its per-row
        // state.
        AutoCell<TModel> cell = _cellPool.Count > 0 ? _cellPool.Pop() : CreateCellInstance();

        var columnSettings = Header is ColumnHeaderViewModel columnHeader
                                 ? columnHeader.ColumnSettings
                                 : null;

        ColumnHeaderViewModel? columnHeaderModel = null;

        if (Header is ColumnHeaderViewModel extendedModel)
        {
            columnSettings = extendedModel.ColumnSettings;
            columnHeaderModel = extendedModel;
        }

        // Headers that are not a ColumnHeaderViewModel get fresh default settings, and the cell
        // receives a null header.
        columnSettings ??= new StandardColumnSettingsViewModel();

        cell.Initialise(ReturnToPool, row, columnSettings, columnHeaderModel);
        return cell;
    }

    private AutoCell<TModel> CreateCellInstance()
    {
        return new AutoCell<TModel>(_gridType, _columnKey);
    }

    private void ReturnToPool(AutoCell<TModel> cell)
    {
        _cellPool.Push(cell);
    }
}
