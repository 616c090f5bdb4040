/*
 * Keeps a grid's selection model and a flat copy of its table (header strings plus rows of cell
 * strings) so that selections can be made and exported as comma-separated text. Callers supply the
 * table through SetTable and attach a row or cell selection model to the grid source, built by
 * reflection. They can then select rows, a column, a cell or everything, and copy the result to
 * the clipboard. A model row path maps to a table row only when it has a single segment, so deeper
 * tree paths are skipped. A context cell, checked against the current table, backs copying of a
 * single value.
 */
using Avalonia.Input.Platform;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using TreeDataGridCore;
using TreeDataGridCore.Models;
using CellIndex = Avalonia.Controls.CellIndex;
using IndexPath = Avalonia.Controls.IndexPath;
using Avalonia.Controls.Selection;

namespace BriveZa.DevTools.Selection;

public class TreeDataGridSelectionCoordinator
{
    /// <summary>
    /// Typed as object because the concrete model is a generic type built at run time; its cell
    /// members are reached by reflection, and the instance is disposed when it is replaced or Reset
    /// runs.
    /// </summary>
    private object? _selectionModel;
    /// <summary>
    /// Flat table position of the context cell; null whenever HasContextCell is false.
    /// </summary>
    private SelectedCell? _contextCell;
    private IReadOnlyList<string> _columnHeaders = [];
    /// <summary>
    /// The outer list is indexed by flat model row, the inner one by column; cell reads check
    /// columns only against _columnHeaders.Count, so each row is expected to be at least that long.
    /// </summary>
    private IReadOnlyList<IReadOnlyList<string>> _rows = [];

    public bool HasContextCell { get; private set; }

    public int RowCount => _rows.Count;

    public void Reset()
    {
        (_selectionModel as IDisposable)?.Dispose();
        _selectionModel = null;
        SetContextCell(null);
        SetTable([], []);
    }

    public void SetTable(IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<string>> rows)
    {
        _columnHeaders = headers;
        _rows = rows;
        // A new table makes the old context cell meaningless, so it is cleared.
        SetContextCell(null);
    }

    public void ApplySelectionModeToGridSource(ITreeDataGridSource? source, DevToolsGridSelectionMode selectionMode)
    {
        if (source is null)
        {
            return;
        }

        // The row model type is the source's first generic argument; a non-generic source gets no
        // selection model.
        var modelType = source.GetType().GetGenericArguments().FirstOrDefault();
        if (modelType is null)
        {
            return;
        }

        // Row mode builds a row model; every other mode, Column included, builds a cell model, so
        // a column is selected as a cell range.
        var selectionType = selectionMode == DevToolsGridSelectionMode.Row
            ? typeof(TreeDataGridRowSelectionModel<>).MakeGenericType(modelType)
            : typeof(TreeDataGridCellSelectionModel<>).MakeGenericType(modelType);

        // If the created object is not an ITreeDataGridSelection, the existing model stays in
        // place.
        if (Activator.CreateInstance(selectionType, source) is not ITreeDataGridSelection selectionModel)
        {
            return;
        }

        // Set by name so that multi-select is enabled on either generic model; a type without this
        // property is left as it is.
        selectionType.GetProperty("SingleSelect")?.SetValue(selectionModel, false);

        // The new model is attached before the old one is disposed, so the source doesn't hold a
        // disposed model in between.
        var previous = _selectionModel;
        _selectionModel = selectionModel;
        source.Selection = selectionModel;
        (previous as IDisposable)?.Dispose();
    }

    public void SelectAll(ITreeDataGridSource? source, DevToolsGridSelectionMode selectionMode)
    {
        if (source is null || _rows.Count == 0 || _columnHeaders.Count == 0)
        {
            return;
        }

        // A fresh model is built for each select-all, which discards any earlier selection before
        // filling.
        ApplySelectionModeToGridSource(source, selectionMode);

        if (selectionMode == DevToolsGridSelectionMode.Row)
        {
            if (_selectionModel is not ITreeSelectionModel treeSelectionModel)
            {
                return;
            }

            // The batch groups the clear and all row selections into one change, and the finally
            // block closes it even if a Select throws.
            treeSelectionModel.BeginBatchUpdate();
            try
            {
                treeSelectionModel.Clear();
                for (var rowIndex = 0; rowIndex < _rows.Count; rowIndex++)
                {
                    // Only top-level paths are selected, one per table row; for example, 3 rows
                    // give paths 0, 1 and 2.
                    treeSelectionModel.Select(new IndexPath(rowIndex));
                }
            }
            finally
            {
                treeSelectionModel.EndBatchUpdate();
            }
            return;
        }

        // Cell and column modes select the whole table as one range from cell (0,0), e.g. 4
        // columns by 10 rows.
        SetSelectedCellRange(source, 0, 0, _columnHeaders.Count, _rows.Count);
    }

    public async Task CopySelectionToClipboard(ITreeDataGridSource? source, DevToolsGridSelectionMode selectionMode, IClipboard? clipboard)
    {
        // The text is built from the model's current state, so nothing is copied when nothing is
        // selected or the table is empty.
        var content = BuildSelectedCsv(source, selectionMode);
        if (string.IsNullOrEmpty(content) || clipboard is null)
        {
            return;
        }

        await clipboard.SetTextAsync(content);
    }

    public async Task CopyCellValue(IClipboard? clipboard)
    {
        if (clipboard is null || _contextCell is not { } cell)
        {
            return;
        }

        // Bounds are checked again against the current table before the value is read.
        if (cell.RowIndex < 0 || cell.RowIndex >= _rows.Count)
        {
            return;
        }

        if (cell.ColumnIndex < 0 || cell.ColumnIndex >= _columnHeaders.Count)
        {
            return;
        }

        await clipboard.SetTextAsync(_rows[cell.RowIndex][cell.ColumnIndex]);
    }

    public void SetContextCell(ITreeDataGridSource? source, int columnIndex, int rowIndex)
    {
        // The displayed row index becomes a model IndexPath through RowIndexToModelIndex; a null
        // source or an out-of-range row clears the context cell.
        var cellIndex = source is not null && rowIndex >= 0 && rowIndex < source.Rows.Count
            ? new CellIndex(columnIndex, source.Rows.RowIndexToModelIndex(rowIndex))
            : (CellIndex?)null;

        SetContextCell(cellIndex);
    }

    public void SetContextCell(CellIndex? cellIndex)
    {
        if (cellIndex is not { } cell)
        {
            _contextCell = null;
            HasContextCell = false;
            return;
        }

        // Only a single-segment model path maps to a table row; a nested path gives -1 and clears
        // the context cell, as does an out-of-range column.
        var flatRowIndex = GetFlatRowIndex(cell.RowIndex);
        if (flatRowIndex < 0 || flatRowIndex >= _rows.Count || cell.ColumnIndex < 0 || cell.ColumnIndex >= _columnHeaders.Count)
        {
            _contextCell = null;
            HasContextCell = false;
            return;
        }

        _contextCell = new SelectedCell(flatRowIndex, cell.ColumnIndex);
        HasContextCell = true;
    }

    public void SelectColumn(ITreeDataGridSource? source, int columnIndex)
    {
        if (source is null || columnIndex < 0 || columnIndex >= _columnHeaders.Count || _rows.Count == 0)
        {
            return;
        }

        // A column is a one-column cell range covering every row from row 0.
        SetSelectedCellRange(source, columnIndex, 0, 1, _rows.Count);
    }

    public void SelectCell(ITreeDataGridSource? source, int columnIndex, int rowIndex)
    {
        if (source is null || _rows.Count == 0 || _columnHeaders.Count == 0)
        {
            return;
        }

        if (columnIndex < 0 || columnIndex >= _columnHeaders.Count || rowIndex < 0 || rowIndex >= _rows.Count)
        {
            return;
        }

        // Here the row is checked against the table; SetSelectedCellRange then checks it against
        // the source's displayed rows.
        SetSelectedCellRange(source, columnIndex, rowIndex, 1, 1);
    }

    private string BuildSelectedCsv(ITreeDataGridSource? source, DevToolsGridSelectionMode selectionMode)
    {
        if (source is null || _columnHeaders.Count == 0 || _rows.Count == 0)
        {
            return string.Empty;
        }

        // Row mode reads the tree selection model, while column and cell modes read the cell
        // model's SelectedIndexes.
        return selectionMode switch
        {
            DevToolsGridSelectionMode.Row => BuildRowSelectionCsv(),
            DevToolsGridSelectionMode.Column => BuildColumnSelectionCsv(),
            DevToolsGridSelectionMode.Cell => BuildCellSelectionCsv(),
            _ => string.Empty
        };
    }

    private string BuildRowSelectionCsv()
    {
        // Selected paths become flat row indexes; nested or out-of-range ones are dropped and
        // duplicates removed, so each row appears once, in ascending order.
        var selectedRowIndexes = (_selectionModel as ITreeSelectionModel)
            ?.SelectedIndexes
            .Select(GetFlatRowIndex)
            .Where(rowIndex => rowIndex >= 0 && rowIndex < _rows.Count)
            .Distinct()
            .Order()
            .ToList();

        if (selectedRowIndexes is null || selectedRowIndexes.Count == 0)
        {
            return string.Empty;
        }

        var columnIndexes = Enumerable.Range(0, _columnHeaders.Count).ToList();
        var rowIndexes = selectedRowIndexes.ToList();
        return BuildCsv(columnIndexes, rowIndexes, includeHeaders: true);
    }

    private string BuildColumnSelectionCsv()
    {
        // Any selected cell exports its whole column; for example, cells in columns 2 and 0 export
        // columns 0 and 2 for all rows, with headers.
        var selectedColumnIndexes = GetSelectedCellIndexes()
            .Select(x => x.ColumnIndex)
            .Where(columnIndex => columnIndex >= 0 && columnIndex < _columnHeaders.Count)
            .Distinct()
            .Order()
            .ToList();

        if (selectedColumnIndexes.Count == 0)
        {
            return string.Empty;
        }

        var rowIndexes = Enumerable.Range(0, _rows.Count).ToList();
        return BuildCsv(selectedColumnIndexes, rowIndexes, includeHeaders: true);
    }

    private string BuildCellSelectionCsv()
    {
        var selectedCells = GetSelectedCellIndexes()
            .Where(x => x.ColumnIndex >= 0 && x.ColumnIndex < _columnHeaders.Count)
            .Select(x => new SelectedCell(GetFlatRowIndex(x.RowIndex), x.ColumnIndex))
            .Where(x => x.RowIndex >= 0 && x.RowIndex < _rows.Count)
            .Distinct()
            .ToHashSet();

        if (selectedCells.Count == 0)
        {
            return string.Empty;
        }

        // The output is the bounding grid of the selected rows and columns; for example, cells
        // (0,0) and (2,1) give rows 0 and 2 and columns 0 and 1, which is four slots with two
        // filled.
        var rowIndexes = selectedCells.Select(x => x.RowIndex).Distinct().Order().ToList();
        var columnIndexes = selectedCells.Select(x => x.ColumnIndex).Distinct().Order().ToList();
        // Headers appear only when every table cell is selected, e.g. 6 selected cells in a 3-row
        // by 2-column table.
        var includeHeaders = selectedCells.Count == _rows.Count * _columnHeaders.Count;

        return BuildCsv(columnIndexes, rowIndexes, includeHeaders, selectedCells);
    }

    private string BuildCsv(
        IReadOnlyList<int> columnIndexes,
        IReadOnlyList<int> rowIndexes,
        bool includeHeaders,
        IReadOnlySet<SelectedCell>? selectedCells = null)
    {
        var builder = new StringBuilder();

        if (includeHeaders)
        {
            AppendCsvLine(builder, columnIndexes.Select(columnIndex => _columnHeaders[columnIndex]));
        }

        foreach (var rowIndex in rowIndexes)
        {
            // Without a cell set, every listed slot is written; with one, unselected slots inside
            // the grid become empty fields.
            AppendCsvLine(builder, columnIndexes.Select(columnIndex =>
                selectedCells is null || selectedCells.Contains(new SelectedCell(rowIndex, columnIndex))
                    ? _rows[rowIndex][columnIndex]
                    : string.Empty));
        }

        return builder.ToString();
    }

    private static void AppendCsvLine(StringBuilder builder, IEnumerable<string> values)
    {
        // Lines are separated by the platform newline, with none after the last line.
        if (builder.Length > 0)
        {
            builder.AppendLine();
        }

        builder.Append(string.Join(',', values.Select(EscapeCsvValue)));
    }

    private static string EscapeCsvValue(string value)
    {
        // A value containing a comma, quote or line break is quoted and its inner quotes doubled,
        // so a"b,c becomes "a""b,c"; any other value is written unchanged.
        if (!value.Contains(',') && !value.Contains('"') && !value.Contains('\r') && !value.Contains('\n'))
        {
            return value;
        }

        return $"\"{value.Replace("\"", "\"\"")}\"";
    }

    private static int GetFlatRowIndex(IndexPath indexPath)
    {
        // -1 marks a nested or empty path, and the callers' range checks drop it.
        return indexPath.Count == 1 ? indexPath[0] : -1;
    }

    private IReadOnlyList<CellIndex> GetSelectedCellIndexes()
    {
        if (_selectionModel is null)
        {
            return [];
        }

        // Read by name to find the property on the run-time generic type; a missing property, or a
        // value that is not a list of CellIndex, gives an empty list.
        var property = _selectionModel.GetType().GetProperty(nameof(TreeDataGridCellSelectionModel<object>.SelectedIndexes));
        return property?.GetValue(_selectionModel) as IReadOnlyList<CellIndex> ?? [];
    }

    private void SetSelectedCellRange(ITreeDataGridSource? source, int columnIndex, int rowIndex, int columnCount, int rowCount)
    {
        // rowIndex is a displayed row position, so it is checked against the source's rows before
        // it is converted.
        if (rowIndex < 0 || rowIndex >= source.Rows.Count)
        {
            return;
        }

        // Only the start row is converted to a model index, and the range runs rowCount rows from
        // there; the call is skipped when the model has no matching SetSelectedRange overload.
        var modelRowIndex = source.Rows.RowIndexToModelIndex(rowIndex);
        _selectionModel?.GetType()
            .GetMethod(
                nameof(TreeDataGridCellSelectionModel<object>.SetSelectedRange),
                [typeof(CellIndex), typeof(int), typeof(int)])
            ?.Invoke(_selectionModel, [new CellIndex(columnIndex, modelRowIndex), columnCount, rowCount]);
    }

    /// <summary>
    /// Value equality lets it be a hash set key and be deduplicated by Distinct.
    /// </summary>
    private readonly record struct SelectedCell(int RowIndex, int ColumnIndex);
}
