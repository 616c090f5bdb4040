/*
 * Describes one grid column for the view layer: its id and display name, the type used to pick
 * cell views, optional cell factories, visibility and grouping flags, and a per-column settings
 * object. Attach links the column to its grid and hands itself to that settings object, which
 * later reaches the grid through it. The sort command cycles the direction and passes it to the
 * subclass's Sort, and CompareTo moves the expander column to the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VirtualGrid.Avalonia.ViewModels.Common;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Common;
using Sentiment = VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment;

namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;

public abstract partial class ColumnHeaderViewModel : ViewModelBase, IMenuItemsProvider, IComparable<ColumnHeaderViewModel>
{
    protected ColumnHeaderViewModel(string id, string name, bool canGroup, StandardColumnSettingsViewModel columnSettings)
    {
        Id = id;
        Name = name;
        CanGroup = canGroup;
        ColumnSettings = columnSettings;
    }

    public string Id { get; }

    public virtual Sentiment CalculateSentiment(IRowViewModel row) => Sentiment.Neutral;

    public string Name { get; set; }

    public Type? ColumnType { get; set; }

    // Set by the builder's type inference. User-set ColumnType always wins over this.
    internal Type? ResolvedColumnType { get; set; }

    /// <summary>
    /// An explicit ColumnType takes priority; when it is null the inferred type is used, and the
    /// result is null only when both are.
    /// </summary>
    internal Type? EffectiveColumnType => ColumnType ?? ResolvedColumnType;

    public Type? GroupCellColumnType { get; set; }

    public string? Description { get; set; }

    public IList? Groups { get; set; }

    public StandardColumnSettingsViewModel ColumnSettings { get; }

    public Func<object, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, CellViewModelBase>? CellWrapperFactory { get; set; }

    public Func<object, StandardColumnSettingsViewModel, ColumnHeaderViewModel, IRowViewModel, CellViewModelBase>? AutoCellWrapperFactory { get; set; }

    public bool IsExpanderColumn { get; set; }

    public DataGridViewModel? DataGrid { get; private set; }

    public bool IsVisible { get; set; }

    public bool IsHiddenByDefault { get; init; }

    public bool IsExportable { get; set; }

    public bool CanGroup { get; private set; }

    public bool CanBeHidden { get; set; } = true;

    public bool CanBeShown { get; set; } = true;

    [ObservableProperty]
    public partial ListSortDirection? SortDirection { get; set; }

    // Column reordering
    public ColumnDragSource LastDragSource { get; set; }

    // Hierarchy/Level control
    public bool IsHierarchyColumn { get; set; }

    public virtual bool SupportsMultipleGroupKeys => false;

    public abstract void Sort(ListSortDirection? direction, bool append = false);

    [RelayCommand]
    private void RemoveGroup() => Groups?.Remove(this);

    [RelayCommand]
    private void OnSort(bool isCtrlDown) =>
        Sort(
            SortDirection switch
            {
                null => ListSortDirection.Ascending,
                ListSortDirection.Ascending => ListSortDirection.Descending,
                ListSortDirection.Descending => ListSortDirection.Ascending,
                _ => SortDirection
            },
            isCtrlDown);

    public void Attach(DataGridViewModel dataGrid)
    {
        // The grid is stored before the settings attach, so the settings object can reach the grid
        // through Header.DataGrid as soon as it is linked.
        DataGrid = dataGrid;
        ColumnSettings.Attach(this);
    }

    public virtual IEnumerable<IMenuItemViewModel> BuildMenuItems(GridContext gridContext) => [];

    /// <summary>
    /// Only the expander column is ordered: it is greater than every other column, and any two
    /// other columns compare as 0. Example: comparing a column with id "price" to "idExpander"
    /// returns -1.
    /// </summary>
    public int CompareTo(ColumnHeaderViewModel? other)
    {
        if (other == null)
        {
            return 1; // This is greater than null
        }

        // If this is the expander, it always comes last
        if (Id == "idExpander")
            return other.Id == "idExpander" ? 0 : 1;

        return other.Id == "idExpander" ? -1 : 0;
    }
}
