/*
 * Builds and pools the controls of a tree data grid. CreateElement picks a control for each cell,
 * column or row model, and the recycle-key methods decide which pooled control may be reused for
 * which model. Cells of custom or auto columns are wrapped in hosts that carry their own key, with
 * views taken from ElementMappings or AutoCellViewRegistry. Other cells and headers have the key
 * they were created under recorded in a weak table. Group rows are keyed per group depth, and
 * cells in group rows use their group keys. Registrations added to Mappings or assigned through
 * SharedMappings are pushed into ElementMappings.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using VirtualGrid.Avalonia.TreeDataGridSupport.Cells;
using static VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnPresentations;
using static VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.Views.DataGrid.Cells;
using VirtualGrid.Common;
using TreeDataGridModels = Avalonia.Controls.Models.TreeDataGrid;
using AutoColumnType = VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes.AutoColumn;
using AutoColumnPresentation = VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnPresentations.AutoColumn;

namespace VirtualGrid.Avalonia.Views.DataGrid;

internal class CustomElementFactory : TreeDataGridElementFactory
{
    /// <summary>
    /// OnMappingsChanged forwards registrations added here to ElementMappings; only additions are
    /// acted on.
    /// </summary>
    private readonly ObservableCollection<ColumnViewRegistration> _mappings = [];
    /// <summary>
    /// Holds one group-row key string per group depth, so each depth's key is built once and then
    /// reused.
    /// </summary>
    private readonly Dictionary<int, string> _groupRowRecycleKeys = [];
    /// <summary>
    /// The weak keys let an entry disappear with its control, so the table does not keep discarded
    /// elements alive.
    /// </summary>
    private readonly ConditionalWeakTable<Control, string> _plainElementRecycleKeys = new();
    private static readonly string HeaderRecycleKey = typeof(TreeDataGridColumnHeader).FullName!;
    private ColumnViewMappingCollection? _sharedMappings;


    public CustomElementFactory()
    {
        // Subscribing here means registrations added at any later time are still mapped.
        _mappings.CollectionChanged += OnMappingsChanged;
    }

    public ObservableCollection<ColumnViewRegistration> Mappings => _mappings;

    public ColumnViewMappingCollection? SharedMappings
    {
        get => _sharedMappings;
        set
        {
            // Reassigning the same collection does nothing, so its registrations are not mapped
            // twice; null only clears the reference and leaves earlier mappings in place.
            if (ReferenceEquals(_sharedMappings, value))
                return;

            _sharedMappings = value;

            if (_sharedMappings is not null)
                RegisterMappings(_sharedMappings);
        }
    }

    protected override Control CreateElement(object data)
    {
        // The first matching arm wins, so the specific models come before the general ICell arm,
        // which takes any remaining cell; an unknown model throws NotSupportedException.
        Control element = data switch
        {
            TreeDataGridModels.CheckBoxCell => new TreeDataGridCheckBoxCell(),
            IAutoCell autoModel => GetAutoCellView(autoModel),
            ICustomCell customModel => GetCustomCellView(customModel),
            TreeDataGridModels.TemplateCell => new TreeDataGridTemplateCell(),
            TreeDataGridModels.IExpanderCell => new BlankCell(),
            TreeDataGridModels.ICell => new TreeDataGridTextCell(),
            TreeDataGridModels.IColumn => new TreeDataGridColumnHeader(),
            TreeDataGridModels.IRow row => new CustomTreeDataGridRow(GetRowRecycleKey(row)),
            _ => throw new NotSupportedException()
        };

        // Plain cells lose their model when unrealized, so the key they were made for is kept, and
        // a group-row cell goes back to the ":Group" pool it is fetched from.
        if (element is not (CustomCellHost or CustomTreeDataGridRow))
            _plainElementRecycleKeys.AddOrUpdate(element, GetDataRecycleKey(data));
        return element;
    }

    private void OnMappingsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only NewItems is read, so Add and Replace register items, while Remove and Reset leave
        // ElementMappings unchanged.
        if (e.NewItems is not null)
            RegisterMappings(e.NewItems.OfType<ColumnViewRegistration>());
    }

    private static void RegisterMappings(IEnumerable<ColumnViewRegistration> registrations)
    {
        foreach (var registration in registrations)
            ElementMappings.MapCustomCellView(registration);
    }

    private CustomCellHost GetCustomCellView(ICustomCell customCell)
    {
        // An expander column wraps an inner column, and the inner column's view is placed inside a
        // CustomExpanderCellHost.
        if (customCell.ColumnTypeInstance is ExpanderColumn expanderColumn)
        {
            var columnHeader = (customCell as IColumnHeaderCell)?.ColumnHeader;
            var copyColumnCell = IsGroupRow((customCell as IRowModelCell)?.RowModel);
            var dataRecycleKey = GetDataRecycleKey(customCell);
            
            Type innerColumnKey = expanderColumn.Inner.Key;

            // In a group row, the header's GroupCellColumnType, when set, replaces the inner
            // column type, so group rows can show a different view.
            if (copyColumnCell)
            {
                if (columnHeader?.GroupCellColumnType != null)
                    innerColumnKey= columnHeader!.GroupCellColumnType;
            }
            
            if (innerColumnKey == typeof(AutoColumnType))
            {
                var autoInner = expanderColumn.Inner as AutoColumnPresentation;
                // When the inner presentation is not an auto column, the cast yields null and the
                // cell's RowType is used instead.
                var autoGridType = autoInner?.GridType ?? customCell.RowType;
                // Without a custom key, the part of the cell's RecycleKey after the last colon is
                // used, e.g. "X:Name" gives "Name".
                var customKey = autoInner?.CustomColumnKey ?? ExtractPropertyKey(customCell.RecycleKey);
                // The group-header form of the key is used only for a group row whose header asks
                // for an auto column as its group cell type.
                var expanderColumnKey = copyColumnCell &&
                                        columnHeader?.GroupCellColumnType == typeof(AutoColumnType)
                    ? AutoCellViewRegistry.GetGroupHeaderColumnKey(customKey)
                    : customKey;
                
                // Resolution order: an explicitly registered view, then a view found by naming
                // convention, then a placeholder text.
                if (AutoCellViewRegistry.TryCreate(autoGridType, expanderColumnKey, out var expanderView))
                    return new CustomExpanderCellHost(expanderView, dataRecycleKey);
                var expanderConventionView = AutoCellViewRegistry.TryCreateByConvention(autoGridType, expanderColumnKey);
                if (expanderConventionView is not null)
                {
                    // Registering the type found by convention lets later TryCreate calls for the
                    // same grid type and key succeed directly.
                    AutoCellViewRegistry.Register(autoGridType, expanderColumnKey,
                        expanderConventionView.GetType());
                    return new CustomExpanderCellHost(expanderConventionView, dataRecycleKey);
                }

                var expanderViewName = AutoCellViewRegistry.GetConventionalViewTypeName(autoGridType, expanderColumnKey);
                return new CustomExpanderCellHost(new TextBlock { Text = "No CellView found for: " + expanderViewName },
                    dataRecycleKey);
            }
            // Non-auto inner columns resolve their view through ElementMappings by the chosen
            // column type.
            return new CustomExpanderCellHost(
                ElementMappings.GetCellView(innerColumnKey),
                dataRecycleKey);
        }

        // A plain custom cell looks up its view by its own column type.
        var cellView = ElementMappings.GetCellView(customCell.ColumnType);
        var recycleKey = GetDataRecycleKey(customCell);
        return new CustomCellHost(cellView, recycleKey);
    }

    protected override string GetDataRecycleKey(object data)
    {
        if (data is TreeDataGridModels.IRow row) return GetRowRecycleKey(row);

        // A cell counts as a group cell when its row model is an IRowViewModel with IsGroup set.
        var isGroupCell = data is IRowModelCell { RowModel: IRowViewModel { IsGroup: true } };

        if (data is IAutoCell autoCell)
            return isGroupCell ? autoCell.GroupRecycleKey : autoCell.RecycleKey;

        if (data is ICustomCell customCell)
            return isGroupCell ? customCell.GroupRecycleKey : customCell.RecycleKey;

        string cellKey = data switch
        {
            TreeDataGridModels.CheckBoxCell => typeof(TreeDataGridCheckBoxCell).FullName!,
            TreeDataGridModels.TemplateCell => typeof(TreeDataGridTemplateCell).FullName!,
            TreeDataGridModels.IExpanderCell => typeof(BlankCell).FullName!,
            TreeDataGridModels.ICell => typeof(TreeDataGridTextCell).FullName!,
            TreeDataGridModels.IColumn => HeaderRecycleKey,
            _ => throw new NotSupportedException()
        };

        // For example, a text cell in a group row gets the text cell's full type name followed by
        // ":Group", so it is never pooled with ordinary text cells.
        return isGroupCell ? $"{cellKey}:Group" : cellKey;
    }

    protected override string GetElementRecycleKey(Control element)
    {
        // Rows and hosts carry their key; other elements use the key recorded at creation, and
        // anything unrecorded falls back to its type name.
        return element switch
        {
            CustomTreeDataGridRow row => row.RecycleKey,
            CustomCellHost cell => cell.RecycleKey,
            _ when _plainElementRecycleKeys.TryGetValue(element, out var recycleKey) => recycleKey,
            _ => element.GetType() == typeof(TreeDataGridColumnHeader)
                ? HeaderRecycleKey
                : element.GetType().FullName!
        };
    }

    private string GetRowRecycleKey(TreeDataGridModels.IRow row)
    {
        // Every non-group row shares one key; a group row at depth 2 gets the row type's full name
        // followed by ":Group:2".
        if (row.Model is not IRowViewModel { IsGroup: true } groupRow)
            return typeof(CustomTreeDataGridRow).FullName!;

        if (!_groupRowRecycleKeys.TryGetValue(groupRow.GroupDepth, out var recycleKey))
        {
            recycleKey = $"{typeof(CustomTreeDataGridRow).FullName}:Group:{groupRow.GroupDepth}";
            _groupRowRecycleKeys.Add(groupRow.GroupDepth, recycleKey);
        }

        return recycleKey;
    }

    private CustomCellHost GetAutoCellView(
        IAutoCell model)
    {
        var gridType = model.GridType;
        var columnKey = model.ColumnKey;
        var recycleKey = GetDataRecycleKey(model);

        // Same order as for expander cells: registered view, convention view (then registered),
        // placeholder text.
        if (AutoCellViewRegistry.TryCreate(gridType, columnKey, out var view))
            return new CustomCellHost(view, recycleKey);

        var conventionView = AutoCellViewRegistry.TryCreateByConvention(gridType, columnKey);
        if (conventionView is not null)
        {
            AutoCellViewRegistry.Register(gridType, columnKey, conventionView.GetType());
            return new CustomCellHost(conventionView, recycleKey);
        }
            
        var viewName = AutoCellViewRegistry.GetConventionalViewTypeName(gridType, columnKey);
        return new CustomCellHost(new TextBlock { Text = "No CellView found for: " + viewName }, recycleKey);
    }

    private static bool IsGroupRow(object? rowModel) => rowModel is IRowViewModel { IsGroup: true };

    /// <summary>
    /// Null or whitespace gives "Value"; "Auto:Name" gives "Name"; a key with no colon or a
    /// trailing colon, such as "Name" or "Name:", is returned whole.
    /// </summary>
    private static string ExtractPropertyKey(string? recycleKey)
    {
        if (string.IsNullOrWhiteSpace(recycleKey))
            return "Value";

        var separatorIndex = recycleKey.LastIndexOf(':');
        if (separatorIndex < 0 || separatorIndex >= recycleKey.Length - 1)
            return recycleKey;

        return recycleKey[(separatorIndex + 1)..];
    }
}
