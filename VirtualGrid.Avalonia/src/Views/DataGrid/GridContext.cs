/*
 * Builds a view-model GridContext for a control inside the grid by collecting the top-level's
 * DataContext, the grid, row, column header, column settings and cell data. Cell data and column
 * index come from a CustomCellHost, either the control's templated parent or the control itself. A
 * header view model comes from the control's own DataContext. If there is none, the visual
 * ancestors are searched, and finally the column index is used to pick a visible column.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.VisualTree;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.Views.DataGrid.Cells;
using VirtualGrid.Avalonia.Views.DataGrid.Columns;
using VirtualGrid.Common;

namespace VirtualGrid.Avalonia.Views.DataGrid;

public class GridContext
{
    private GridContext()
    {
    }


    public static ViewModels.DataGrid.GridContext FromControl(Control cell)
    {
        var window = TopLevel.GetTopLevel(cell);

        DataGridViewModel? gridViewModel = null;
        IRowViewModel? rowViewModel = null;
        ColumnHeaderViewModel? headerViewModel = null;
        StandardColumnSettingsViewModel? columnSettings = null;
        object? viewData = null;
        int? columnIndex = null;

        if (cell.TemplatedParent is CustomCellHost treeDataGridCellContentPresenter)
        {
            viewData = treeDataGridCellContentPresenter.ViewDataContext;
            columnIndex = treeDataGridCellContentPresenter.ColumnIndex;
        }

        // This runs after the templated-parent check, so when the control is itself a host, its
        // values replace any taken from the templated parent.
        if (cell is CustomCellHost nestedContentPresenter)
        {
            viewData = nestedContentPresenter.ViewDataContext;
            columnIndex = nestedContentPresenter.ColumnIndex;
        }

        if (cell.DataContext is ColumnHeaderViewModel header)
        {
            headerViewModel = header;
            columnSettings = header.ColumnSettings;
            gridViewModel = header.DataGrid;
        }

        // When the control's DataContext is a header, the ancestor walk is skipped, so the row
        // view model stays null.
        if (headerViewModel == null)
        {
            //walk up visual tree to find context
            foreach (var visual in cell.GetVisualAncestors())
            {
                if (gridViewModel == null && visual is global::Avalonia.Controls.TreeDataGrid treeDataGrid)
                {
                    gridViewModel = treeDataGrid.DataContext as DataGridViewModel;
                }

                if (rowViewModel == null && visual is CustomTreeDataGridRow treeDataGridRow)
                {
                    rowViewModel = treeDataGridRow.DataContext as IRowViewModel;
                }

                if (headerViewModel == null && visual is ColumnHeaderView columnHeader)
                {
                    headerViewModel = columnHeader.DataContext as ColumnHeaderViewModel;
                    columnSettings = headerViewModel?.ColumnSettings;
                }

                if (viewData == null && visual.DataContext is CellViewModelBase cellViewModel)
                {
                    viewData = cellViewModel;
                }

                // The walk stops once both grid and row are found, so a header or cell data held
                // by an ancestor above that point is never reached.
                if (gridViewModel != null && rowViewModel != null)
                {
                    break;
                }
            }

            // The column index is a position in VisibleColumns. For example, index 2 with five
            // visible columns selects the third one. An index outside that range leaves the header
            // and settings null.
            if (headerViewModel == null &&
                gridViewModel != null &&
                columnIndex.HasValue)
            {
                var visibleColumns = gridViewModel.VisibleColumns.ToArray();

                if (columnIndex.Value >= 0 && columnIndex.Value < visibleColumns.Length)
                {
                    headerViewModel = visibleColumns[columnIndex.Value];
                    columnSettings = headerViewModel?.ColumnSettings;
                }
            }
        }

        // When the control is not attached to a top-level, the window is null and the first
        // argument passes null.
        return new ViewModels.DataGrid.GridContext(window?.DataContext, gridViewModel, rowViewModel, headerViewModel, columnSettings, viewData);
    }
}
