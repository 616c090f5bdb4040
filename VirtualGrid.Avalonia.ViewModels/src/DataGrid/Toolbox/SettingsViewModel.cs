/*
 * Holds the grid's display and behaviour toggles for a settings toolbox, and keeps row and header
 * sizes in step with three mutually exclusive boolean flags each. Setting RowSize or HeaderSize
 * rewrites its flags while a guard field is set. Toggling a flag instead sets the size, or, when
 * the flag is cleared, recomputes the size from whichever flag is still set. Two commands reset
 * the display options and request a column resize; the resize raises an event and pushes onto a
 * lazily created subject.
 */
using System;
using System.Reactive;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;

namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox;

public partial class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Set only while OnRowSizeChanged writes the row flags. The flag hooks it triggers then return
    /// early, so those writes don't feed back into RowSize.
    /// </summary>
    private bool _isUpdatingRowSize;
    private bool _isUpdatingHeaderSize;
    /// <summary>
    /// Created on the first read of ResizeColumns. Until something has read it, ResizeAllColumns
    /// skips the OnNext call because the field is still null.
    /// </summary>
    private Subject<Unit> _resizeColumns;

    public SettingsViewModel()
    {
        // Runs the size hooks once so the flags agree with the starting sizes; for the default
        // Medium this sets IsRowMedium and IsHeaderMedium to true.
        OnRowSizeChanged(RowSize);
        OnHeaderSizeChanged(HeaderSize);
    }
    /// <summary>
    /// A flag turning true makes its size win outright. A flag turning false recomputes the size
    /// from the remaining flags; if none is set, HeaderSize keeps its old value.
    /// </summary>
    private void UpdateHeaderSizeFromFlag(bool isSelected, GridElementSize size)
    {
        if (_isUpdatingHeaderSize)
            return;

        if (isSelected)
            HeaderSize = size;
        else
            UpdateHeaderSizeFromFlags();
    }

    private void UpdateRowSizeFromFlag(bool isSelected, GridElementSize size)
    {
        if (_isUpdatingRowSize)
            return;

        if (isSelected)
            RowSize = size;
        else
            UpdateRowSizeFromFlags();
    }

    private void UpdateHeaderSizeFromFlags()
    {
        if (_isUpdatingHeaderSize)
            return;

        // The check order gives Small priority over Medium, and Medium over Large, if more than
        // one flag is true at once.
        if (IsHeaderSmall)
            HeaderSize = GridElementSize.Small;
        else if (IsHeaderMedium)
            HeaderSize = GridElementSize.Medium;
        else if (IsHeaderLarge)
            HeaderSize = GridElementSize.Large;
    }

    private void UpdateRowSizeFromFlags()
    {
        if (_isUpdatingRowSize)
            return;

        if (IsRowSmall)
            RowSize = GridElementSize.Small;
        else if (IsRowMedium)
            RowSize = GridElementSize.Medium;
        else if (IsRowLarge)
            RowSize = GridElementSize.Large;
    }

    [ObservableProperty]
    public partial bool ShowToolbox { get; set; } = true;
    [ObservableProperty]
    public partial bool ShowHeader { get; set; } = true;
    [ObservableProperty]
    public partial bool ShowColumnHeaders { get; set; } = true;
    [ObservableProperty]
    public partial bool AllowRowSelection { get; set; } = true;
    [ObservableProperty]
    public partial bool UserCanArrangeColumns { get; set; } = true;
    [ObservableProperty]
    public partial bool UserCanGroupColumns { get; set; } = true;
    [ObservableProperty]
    public partial bool ColumnHeaderContextMenusEnabled { get; set; } = true;
    [ObservableProperty]
    public partial bool CellContextMenusEnabled { get; set; } = true;
    [ObservableProperty]
    public partial GridElementSize RowSize { get; set; } = GridElementSize.Medium;
    [ObservableProperty]
    public partial GridElementSize HeaderSize { get; set; } = GridElementSize.Medium;
    [ObservableProperty]
    public partial bool IsRowSmall { get; set; }
    [ObservableProperty]
    public partial bool IsRowMedium { get; set; }
    [ObservableProperty]
    public partial bool IsRowLarge { get; set; }
    [ObservableProperty]
    public partial bool IsHeaderSmall { get; set; }
    [ObservableProperty]
    public partial bool IsHeaderMedium { get; set; }
    [ObservableProperty]
    public partial bool IsHeaderLarge { get; set; }
    [ObservableProperty]
    public partial bool ShowHorizontalLines { get; set; }
    [ObservableProperty]
    public partial bool ShowVerticalLines { get; set; }
    [ObservableProperty]
    public partial bool BoldAggregatedRows { get; set; } = true;
    [ObservableProperty]
    public partial bool ShowGroupCounts { get; set; } = true;
    [ObservableProperty]
    public partial bool HideGroupedColumns { get; set; }
    [ObservableProperty]
    public partial bool ShowColumnSeparators { get; set; } = true;

    // ResizeColumns subject for reactive extensions
    public IObservable<Unit> ResizeColumns => _resizeColumns ??= new Subject<Unit>();

    [RelayCommand]
    private Task ResetDisplaySettings()
    {
        // Only these ten properties are reset. ShowToolbox, ShowHeader, column arrangement,
        // grouping and the context menu toggles keep their values. The RowSize and HeaderSize
        // assignments run their change hooks, so the size flags follow.
        try
        {
            RowSize = GridElementSize.Medium;
            HeaderSize = GridElementSize.Medium;
            ShowHorizontalLines = false;
            ShowVerticalLines = false;
            BoldAggregatedRows = true;
            ShowGroupCounts = true;
            HideGroupedColumns = false;
            ShowColumnSeparators = true;
            ShowColumnHeaders = true;
            AllowRowSelection = true;
        }
        catch (Exception)
        {
        }
        return Task.CompletedTask;
    }

    // Computed property for reverse logic
    public bool IsRowSelectionDisabled => !AllowRowSelection;

    // Event for column resizing requests
    public event EventHandler ResizeColumnsRequested;

    [RelayCommand]
    private Task ResizeAllColumns()
    {
        try
        {
            // Raise event for View to handle
            ResizeColumnsRequested?.Invoke(this, EventArgs.Empty);

            // Signal ViewModel can respond if needed
            _resizeColumns?.OnNext(Unit.Default);
        }
        catch (Exception)
        {
        }
        return Task.CompletedTask;
    }

    partial void OnAllowRowSelectionChanged(bool value)
    {
        // IsRowSelectionDisabled has no storage of its own, so bindings learn of its change only
        // through this explicit notification.
        OnPropertyChanged(nameof(IsRowSelectionDisabled));
    }

    partial void OnRowSizeChanged(GridElementSize value)
    {
        // Re-entry is blocked, although the flag hooks already return early while the guard is
        // set.
        if (_isUpdatingRowSize) return;

        _isUpdatingRowSize = true;

        // Example: setting RowSize to Large writes IsRowSmall=false, IsRowLarge=true,
        // IsRowMedium=false. Each write fires OnIsRow…Changed, which returns at once because the
        // guard is true. A value matching no case leaves the flags as they were.
        switch (value)
        {
            case GridElementSize.Small:
                IsRowSmall = true;
                IsRowLarge = false;
                IsRowMedium = false;
                break;
            case GridElementSize.Medium:
                IsRowSmall = false;
                IsRowLarge = false;
                IsRowMedium = true;
                break;
            case GridElementSize.Large:
                IsRowSmall = false;
                IsRowLarge = true;
                IsRowMedium = false;
                break;
        }

        // Cleared last so that later flag toggles from the UI drive RowSize again.
        _isUpdatingRowSize = false;
    }

    partial void OnHeaderSizeChanged(GridElementSize value)
    {
        // Mirrors OnRowSizeChanged for the header flags, using its own guard, so row and header
        // updates never block each other.
        if (_isUpdatingHeaderSize) return;

        _isUpdatingHeaderSize = true;

        switch (value)
        {
            case GridElementSize.Small:
                IsHeaderSmall = true;
                IsHeaderLarge = false;
                IsHeaderMedium = false;
                break;
            case GridElementSize.Medium:
                IsHeaderSmall = false;
                IsHeaderLarge = false;
                IsHeaderMedium = true;
                break;
            case GridElementSize.Large:
                IsHeaderSmall = false;
                IsHeaderLarge = true;
                IsHeaderMedium = false;
                break;
        }

        _isUpdatingHeaderSize = false;
    }

    /**
     * RowSize
     */
    partial void OnIsRowSmallChanged(bool value)
    {
        // Each row flag hook passes its own size, so the shared helper knows which size a true
        // flag selects.
        UpdateRowSizeFromFlag(value, GridElementSize.Small);
    }
    partial void OnIsRowMediumChanged(bool value)
    {
        UpdateRowSizeFromFlag(value, GridElementSize.Medium);
    }
    partial void OnIsRowLargeChanged(bool value)
    {
        UpdateRowSizeFromFlag(value, GridElementSize.Large);
    }

    /**
     * HeaderSize
     */
    partial void OnIsHeaderSmallChanged(bool value)
    {
        // Same pattern as the row flags, routed through the header helper and its guard.
        UpdateHeaderSizeFromFlag(value, GridElementSize.Small);
    }
    partial void OnIsHeaderMediumChanged(bool value)
    {
        UpdateHeaderSizeFromFlag(value, GridElementSize.Medium);
    }
    partial void OnIsHeaderLargeChanged(bool value)
    {
        UpdateHeaderSizeFromFlag(value, GridElementSize.Large);
    }
}
