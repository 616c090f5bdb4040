/*
 * Adapts one row model's value into a cell view model for a pooled TreeDataGrid cell. Initialise
 * binds the cell to a row, column settings and header, and subscribes to the row's PropertyChanged
 * when it has one. The presented value is built lazily on the first Value read or
 * PreparePresentation, and only after that do row changes refresh it. Dispose unsubscribes, clears
 * all per-row state and hands the cell back through the pool callback, so Initialise must run
 * again before reuse.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls.Models;
using Avalonia.Controls.Models.TreeDataGrid;
using ReactiveUI;
using VirtualGrid.Avalonia.TreeDataGridSupport.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;

namespace VirtualGrid.Avalonia.TreeDataGridSupport.Cells
{
    /// <summary>
    /// Adapts a custom-column cell into an Avalonia TreeDataGrid cell.
    /// </summary>
    public sealed class CustomCell<TCellKey, TModel, TValue> : NotifyingBase, ICustomCell, ICell, IDisposable, IRowModelCell, IColumnHeaderCell, IRecyclingCell
        where TModel : class
    {
        private readonly Func<TModel, TValue> _getter;
        private readonly string _propertyName;
        private readonly ICustomColumnType _columnType;
        private readonly Type _columnKey;

        /// <summary>
        /// Cleared in Dispose so a second Dispose does not return the cell to the pool twice.
        /// </summary>
        private Action<CustomCell<TCellKey, TModel, TValue>>? _returnToPool;
        private INotifyPropertyChanged? _notifySource;
        private TModel _rowModel = default!;
        /// <summary>
        /// Created on demand in UpdateWrappedValue when Initialise received null.
        /// </summary>
        private StandardColumnSettingsViewModel? _columnSettings;
        private ColumnHeaderViewModel? _columnHeader;
        private CellViewModelBase? _wrappedValue;
        /// <summary>
        /// Set once the value has been built; while false, row change notifications are ignored.
        /// </summary>
        private bool _valuePrepared;

        public bool IsReadOnly { get; private set; } = true;

        public CustomCell(ICustomColumnType columnType, Func<TModel, TValue> getter, string propertyName)
        {
            _columnType = columnType ?? throw new ArgumentNullException(nameof(columnType));
            _columnKey = columnType.Key;
            _getter = getter ?? throw new ArgumentNullException(nameof(getter));
            _propertyName = propertyName;
            // Example: row type App.Person, column key App.NameColumn and property Name give
            // "App.Person:App.NameColumn:Name"; a null property name uses "Value". _columnKey must
            // be assigned above first, since ColumnType reads it.
            RecycleKey = $"{RowType.FullName}:{ColumnType.FullName}:{_propertyName ?? "Value"}";
            GroupRecycleKey = RecycleKey + ":Group";
        }

        public Type ColumnType => _columnKey;

        public ICustomColumnType ColumnTypeInstance => _columnType;

        public Type RowType => typeof(TModel);

        public object RowModel => _rowModel;

        ColumnHeaderViewModel? IColumnHeaderCell.ColumnHeader => _columnHeader;

        object? IRowModelCell.RowModel => _rowModel;

        public string RecycleKey { get; }

        public string GroupRecycleKey { get; }

        object? ICell.Value
        {
            get
            {
                if (!_valuePrepared)
                    UpdateWrappedValue();
                return _wrappedValue;
            }
        }

        void IRecyclingCell.PreparePresentation(CellViewModelBase candidate)
        {
            if (_valuePrepared)
                return;
            // The candidate becomes the current view model, so UpdateWrappedValue can update it in
            // place instead of allocating a new one.
            _wrappedValue = candidate;
            UpdateWrappedValue();
        }

        void IRecyclingCell.ReleasePresentation()
        {
            // Clearing the flag makes the next Value read rebuild and pauses refreshes from row
            // changes.
            _wrappedValue = null;
            _valuePrepared = false;
        }

        bool ICell.CanEdit => false;

        BeginEditGestures ICell.EditGestures => BeginEditGestures.None;

        internal void Initialise(Action<CustomCell<TCellKey, TModel, TValue>> returnToPool, IRow<TModel> row, StandardColumnSettingsViewModel columnSettings, ColumnHeaderViewModel? columnHeader)
        {
            if (row is null)
                throw new ArgumentNullException(nameof(row));

            _returnToPool = returnToPool ?? throw new ArgumentNullException(nameof(returnToPool));
            _rowModel = row.Model ?? throw new InvalidOperationException("Row model is null.");
            _columnSettings = columnSettings;
            _columnHeader = columnHeader;
            // Drops any view model left over from a previous row so the first read rebuilds it.
            _wrappedValue = null;
            _valuePrepared = false;

            if (_rowModel is INotifyPropertyChanged notifySource)
            {
                _notifySource = notifySource;
                _notifySource.PropertyChanged += OnRowPropertyChanged;
            }
        }

        private void UpdateWrappedValue()
        {
            // Guards against reads after Dispose, which resets the row model.
            if (_rowModel is null)
                return;

            _valuePrepared = true;
            object? raw = _getter(_rowModel);
            // With a header and a row view model, the raw value first goes through the column's
            // presentation resolution.
            if (_columnHeader is not null && _rowModel is IRowViewModel rowVm)
                raw = CustomCellWithSettings.ResolvePresentationValue(raw, _columnHeader, rowVm);
            var settings = _columnSettings ?? (_columnSettings = new StandardColumnSettingsViewModel());

            if (raw is null)
            {
                _wrappedValue = null;
                RaisePropertyChanged(nameof(ICell.Value));
                return;
            }

            // This path tries an in-place update of the existing view model and creates a concrete
            // one only when that fails.
            if (_columnHeader is not null && _rowModel is IRowViewModel rowViewModel)
            {
                if (_wrappedValue is null || !CustomCellWithSettings.TryUpdateConcreteCellData(_wrappedValue, raw, settings, _columnHeader, rowViewModel))
                    _wrappedValue = CustomCellWithSettings.CreateConcreteCellData(raw, settings, _columnHeader, rowViewModel);
            }
            else if (_wrappedValue?.GetType() != typeof(ObjectCellViewModel) || _wrappedValue.ReuseKey is not null)
            {
                _wrappedValue = new ObjectCellViewModel(raw, settings, ViewModels.DataGrid.Cells.Sentiment.Neutral)
                {
                    GridSettings = _columnHeader?.DataGrid?.Settings,
                };
            }
            else
            {
                _wrappedValue.GridSettings = _columnHeader?.DataGrid?.Settings;
                _wrappedValue.Update(raw, settings, ViewModels.DataGrid.Cells.Sentiment.Neutral);
            }

            RaisePropertyChanged(nameof(ICell.Value));
        }

        private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (!_valuePrepared)
                return;
            // An empty or null property name means every property changed, and a null
            // _propertyName makes any change relevant.
            if (string.IsNullOrEmpty(e.PropertyName) || _propertyName is null || e.PropertyName == _propertyName)
                UpdateWrappedValue();
        }

        public void Dispose()
        {
            if (_notifySource is not null)
            {
                _notifySource.PropertyChanged -= OnRowPropertyChanged;
                _notifySource = null;
            }

            _rowModel = default!;
            _wrappedValue = null;
            _valuePrepared = false;
            _columnSettings = null;
            _columnHeader = null;

            // The callback is read and cleared before it is invoked, so the pool can re-Initialise
            // this cell right away without having its callback wiped.
            var returnToPool = _returnToPool;
            _returnToPool = null;
            returnToPool?.Invoke(this);
            GC.SuppressFinalize(this);
        }
    }
}
