/*
 * Column header view model that wraps one DisplayColumn of a virtual grid: the constructor copies
 * the column's identifier, header, grouping, visibility and export flags into the base header, and
 * sorting and sentiment lookups are forwarded to the caller's sort callback and to the row.
 */
using System;
using VirtualGrid.Common;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using System.ComponentModel;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using System.Linq.Expressions;
using Sentiment = VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment;

namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Columns
{
    public sealed class VirtualGridColumnHeaderViewModel<T, TKey> : ColumnHeaderViewModel
        where T : class
    {
        private readonly Action<VirtualGridColumnHeaderViewModel<T, TKey>, ListSortDirection?, bool> _sortRequested;

        /// <summary>
        /// When no settings are passed, each header gets its own new
        /// StandardColumnSettingsViewModel.
        /// </summary>
        public VirtualGridColumnHeaderViewModel(
            DisplayColumn<T, TKey> column,
            Action<VirtualGridColumnHeaderViewModel<T, TKey>, ListSortDirection?, bool> sortRequested,
            StandardColumnSettingsViewModel? settings = null) : base(column.GetIdentifier(), column.ColumnHeader, column.AllowGroupBy, settings ?? new StandardColumnSettingsViewModel())
        {
            Column = column ?? throw new ArgumentNullException(nameof(column));
            _sortRequested = sortRequested ?? throw new ArgumentNullException(nameof(sortRequested));
            // The as cast leaves the factory null when the column's delegate has a different
            // signature.
            CellWrapperFactory = column.CellWrapperFactory as Func<object, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, Cells.CellViewModelBase>;
            AutoCellWrapperFactory = column.AutoCellWrapperFactory as Func<object, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, Cells.CellViewModelBase>;
            ColumnType = column.ColumnType;
            GroupCellColumnType = column.GroupCellColumnType;
            CanBeHidden = column.CanBeHidden;
            CanBeShown = column.CanBeShown;
            IsExportable = column.Exportable;
        }

        public DisplayColumn<T, TKey> Column { get; }

        public override bool SupportsMultipleGroupKeys => Column.SupportsMultipleGroupKeys;

        public override Sentiment CalculateSentiment(IRowViewModel row)
        {
            // Only rows of the matching VirtualizedRowViewModel<T, TKey> type carry a sentiment
            // for this column; any other row is Neutral.
            return row is VirtualizedRowViewModel<T, TKey> virtualized
                ? (Sentiment)virtualized.GetSentiment(Column)
                : Sentiment.Neutral;
        }

        public override void Sort(ListSortDirection? direction, bool append = false)
        {
            // Set before the callback runs so the handler sees the header's new direction.
            SortDirection = direction;
            _sortRequested(this, direction, append);
        }

    }
}
