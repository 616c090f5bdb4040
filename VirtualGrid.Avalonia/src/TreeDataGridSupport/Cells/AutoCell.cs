/*
 * Presents one row's value in an auto column as a cell view model that is built lazily and reused
 * while the cell is pooled. A column pops or creates the cell and calls Initialise with the row,
 * the column settings and the header. The first read of ICell.Value, or a PreparePresentation
 * call, runs UpdateWrappedValue. That method either updates the existing wrapped view model in
 * place or replaces it, through the header's factory or else with an ObjectCellViewModel.
 * _valuePrepared keeps that work to once per binding until Initialise or ReleasePresentation
 * clears it, and Dispose clears all state before handing the cell back through the stored pool
 * callback.
 */
using Avalonia.Controls.Models;
using Avalonia.Controls.Models.TreeDataGrid;
using System;
using System.Diagnostics.CodeAnalysis;
using VirtualGrid.Avalonia.TreeDataGridSupport.Views.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox;

namespace VirtualGrid.Avalonia.TreeDataGridSupport.Cells;

public sealed class AutoCell<TModel> :
    NotifyingBase,
    IAutoCell, ICell, IDisposable, IRowModelCell, IColumnHeaderCell, IRecyclingCell
    where TModel : class
{
    /// <summary>
    /// Set in Initialise and cleared in Dispose before it is invoked, so a second Dispose does not
    /// push the same cell into the pool twice.
    /// </summary>
    private Action<AutoCell<TModel>>? _returnToPool;

    private StandardColumnSettingsViewModel? _columnSettings;

    private ColumnHeaderViewModel? _columnHeader;

    private TModel? _rowModel;

    private CellViewModelBase? _wrappedValue;

    /// <summary>
    /// True once UpdateWrappedValue has run for the current row; while it is set, Value and
    /// PreparePresentation return without rebuilding.
    /// </summary>
    private bool _valuePrepared;

    public AutoCell(Type gridType, string columnKey)
    {
        GridType    = gridType ?? throw new ArgumentNullException(nameof(gridType));
        ColumnKey   = columnKey ?? throw new ArgumentNullException(nameof(columnKey));
        // For a grid type Acme.OrdersGrid and column "Price" this gives "Acme.OrdersGrid.Price",
        // and the group key is "Acme.OrdersGrid.Price:Group".
        RecycleKey  = GridType.FullName + "." + ColumnKey;
        GroupRecycleKey = RecycleKey + ":Group";
    }

    public AutoCell(string columnKey) : this(typeof(TModel), columnKey)
    {
    }

    public Type GridType { get; }

    public string ColumnKey { get; }

    /// <summary>
    /// The using control can use this key to assist with recycling.
    /// </summary>
    public string RecycleKey { get; }

    public string GroupRecycleKey { get; }

    object? ICell.Value
    {
        get
        {
            // Lazy build on first read, so a cell that is never bound creates no view model.
            if (!_valuePrepared)
            {
                UpdateWrappedValue();
            }

            return _wrappedValue;
        }
    }

    void IRecyclingCell.PreparePresentation(CellViewModelBase? candidate)
    {
        if (_valuePrepared)
        {
            return;
        }

        // Adopting the candidate lets UpdateWrappedValue update it in place when its ReuseKey and
        // CanUpdate match, instead of allocating a new wrapper.
        _wrappedValue = candidate;
        UpdateWrappedValue();
    }

    void IRecyclingCell.ReleasePresentation()
    {
        // Clearing the flag makes the next Value read rebuild from the current row.
        _wrappedValue   = null;
        _valuePrepared  = false;
    }
    public bool IsReadOnly { get; private set; } = true;

    bool ICell.CanEdit => false;

    BeginEditGestures ICell.EditGestures => default;

    object? IRowModelCell.RowModel => _rowModel;

    ColumnHeaderViewModel? IColumnHeaderCell.ColumnHeader => _columnHeader;

    public void Initialise(
        Action<AutoCell<TModel>> returnToPool,
        IRow<TModel> row,
        StandardColumnSettingsViewModel columnSettings,
        ColumnHeaderViewModel? columnHeader)
    {
        _returnToPool = returnToPool ?? throw new ArgumentNullException(nameof(returnToPool));

        IsReadOnly = true;
        // A row without a model is rejected here, so UpdateWrappedValue only sees a null row model
        // before Initialise or after Dispose.
        _rowModel   = row.Model ?? throw new InvalidOperationException("Row model is null.");
        _columnSettings = columnSettings ?? throw new ArgumentNullException(nameof(columnSettings));
        _columnHeader = columnHeader;
        // Resetting these stops a recycled cell from showing the previous row's wrapper.
        _wrappedValue = null;
        _valuePrepared = false;
    }

    public void Dispose()
    {
        _wrappedValue = null;
        _valuePrepared = false;
        _rowModel = null;
        _columnSettings = null;
        _columnHeader = null;

        // Copying then clearing the field means that any repeated Dispose call finds no callback
        // and does not return the cell again.
        var returnToPool = _returnToPool;
        _returnToPool = null;
        returnToPool?.Invoke(this);
        GC.SuppressFinalize(this);
    }
    
    private void UpdateWrappedValue()
    {
        // With no row there is nothing to show, and _valuePrepared stays false so a later read can
        // retry.
        if (_rowModel is null)
        {
            return;
        }

        _valuePrepared = true;

        var gridSettings = _columnHeader?.DataGrid?.Settings;

        // The factory path needs settings, a header with an AutoCellWrapperFactory, and a row
        // model that implements IRowViewModel; otherwise the code falls through to the plain
        // object cell.
        if (_columnSettings is not null and var columnSettings)
        {
            if (
                _columnHeader is not null and var extendedColumnHeader
             && extendedColumnHeader.AutoCellWrapperFactory is not null
             && _rowModel is Common.IRowViewModel iRowViewModel
            )
            {
                var cellCreator = _columnHeader.AutoCellWrapperFactory;
                //Get or update the _wrappedValue.
                if (_wrappedValue != null
                    && _wrappedValue.ReuseKey == (object)cellCreator && _wrappedValue.CanUpdate(_rowModel))
                {
                    _wrappedValue.Update(_rowModel, columnSettings, _columnHeader.CalculateSentiment(iRowViewModel));
                }
                else
                {
                    _wrappedValue = cellCreator(_rowModel, columnSettings, extendedColumnHeader, iRowViewModel);
                }

                // The wrapper is stamped with its creator so the next update can recognise it as
                // reusable.
                _wrappedValue.ReuseKey = cellCreator;
                _wrappedValue.GridSettings = gridSettings;
                RaisePropertyChanged(nameof(ICell.Value));
                return;
            }
        }

        // The fallback path stores default settings on the cell, so later updates reuse the same
        // settings instance.
        var settings = _columnSettings ??= new StandardColumnSettingsViewModel();

        // Only an exact ObjectCellViewModel with no ReuseKey is updated in place, so a
        // factory-made wrapper is never reused as a plain object cell.
        if (_wrappedValue?.GetType() == typeof(ObjectCellViewModel) && _wrappedValue.ReuseKey is null)
        {
            _wrappedValue.Update(_rowModel, settings, Sentiment.Neutral);
        }
        else
        {
            _wrappedValue = new ObjectCellViewModel(_rowModel, settings, Sentiment.Neutral);
        }

        _wrappedValue.GridSettings = gridSettings;

        RaisePropertyChanged(nameof(ICell.Value));
    }
}
