using System;
using System.Collections.Generic;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using static VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.Views.DataGrid.Cells;
using VirtualGrid.Avalonia.Views.DataGrid.Columns;

namespace VirtualGrid.Avalonia.Views.DataGrid;

internal class ElementMappings : IDataTemplate
{
    private sealed record ColumnMapping(
        ColumnViewRegistration.RegisteredView Cell,
        ColumnViewRegistration.RegisteredView Group,
        ColumnViewRegistration.RegisteredView? Header);

    /// <summary>
    /// Keyed by the exact column type. Lookups never fall back to a base type, so a subclass of a
    /// mapped column needs its own entry.
    /// </summary>
    private static readonly Dictionary<Type, ColumnMapping> CustomCellMapping = new();

    /// <summary>
    /// Maps the specified column type to custom view, group, and header templates.
    /// </summary>
    /// <param name="columnType">The column type to map.</param>
    /// <param name="groupViewType">The view type used for grouped rows.</param>
    /// <param name="groupViewFactory">The factory used to create the group view.</param>
    /// <param name="headerViewType">The optional header view type.</param>
    /// <param name="headerViewFactory">The optional factory used to create the header view.</param>
    /// <param name="cellViewType">The view type used for cells.</param>
    /// <param name="cellViewFactory">The factory used to create the cell view.</param>
    public static void MapCustomCellView(
        Type columnType,
        Type groupViewType, Func<Control> groupViewFactory,
        Type? headerViewType, Func<Control>? headerViewFactory,
        Type cellViewType, Func<Control> cellViewFactory)
    {
        var header = CreateHeaderView(headerViewType, headerViewFactory);

        // Header-only update: if the type is already mapped, a header is given, and cell and group
        // are still the TextCellView defaults, only the header is swapped and the earlier cell and
        // group views stay. Because of this, a call cannot reset a mapped type back to
        // TextCellView while also adding a header.
        if (CustomCellMapping.TryGetValue(columnType, out var existingMapping) &&
            header.HasValue &&
            cellViewType == typeof(TextCellView) &&
            groupViewType == typeof(TextCellView))
        {
            CustomCellMapping[columnType] = existingMapping with { Header = header };
            return;
        }

        // Every other call replaces the whole entry, which also drops an existing header when none
        // is passed.
        CustomCellMapping[columnType] = new ColumnMapping(
            new ColumnViewRegistration.RegisteredView(cellViewType, cellViewFactory),
            new ColumnViewRegistration.RegisteredView(groupViewType, groupViewFactory),
            header);
    }

    /// <summary>
    /// Maps the specified column registration to the corresponding view, group, and header templates.
    /// </summary>
    /// <param name="registration">The registration describing the column and templates.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="registration"/> is null.</exception>
    public static void MapCustomCellView(ColumnViewRegistration registration)
    {
        if (registration == null) throw new ArgumentNullException(nameof(registration));

        var definition = registration.ResolveDefinition();

        MapCustomCellView(
            columnType: definition.ColumnType,
            groupViewType: definition.Group.ViewType,
            groupViewFactory: definition.Group.Factory,
            headerViewType: registration.HeaderViewType != null || registration.HeaderTemplate != null
                ? definition.Header.ViewType
                : null,
            headerViewFactory: registration.HeaderViewType != null || registration.HeaderTemplate != null
                ? definition.Header.Factory
                : null,
            cellViewType: definition.Cell.ViewType,
            cellViewFactory: definition.Cell.Factory);
    }

    /// <summary>
    /// Runs before any static member is first used, so these built-ins are always in place before
    /// custom registrations. Later custom Map calls for the same column types override them.
    /// AutoColumn keeps every default.
    /// </summary>
    static ElementMappings()
    {
        ElementMapping.Create<BoolColumn>()
            .WithCell<BoolCellView>()
            .Map();

        ElementMapping.Create<ProgressColumn>()
            .WithCell<ProgressCellView>()
            .Map();

        ElementMapping.Create<DateTimeColumn>()
            .WithCell<DateTimeCellView>()
            .Map();

        ElementMapping.Create<ContextMenuColumn>()
            .WithCell<ContextMenuCellView>()
            .Map();

        ElementMapping.Create<AutoColumn>()
            .Map();
    }

    /// <summary>
    /// Gets an instance of the appropriate view for the specified column type.
    /// </summary>
    /// <param name="cellType">The column type.</param>
    /// <returns>A control representing the cell view for the specified column type. If no custom cell view
    /// is found, returns a default view indicating that no mapping was found.</returns>
    public static Control GetCellView(Type cellType)
    {
        // Unmapped types get a visible text fallback instead of an exception.
        if (CustomCellMapping.TryGetValue(cellType, out var mapping))
        {
            return mapping.Cell.Factory();
        }

        // For a column type named Foo this shows "No Cell Mapping found for: Foo".
        return GetNotMappedTextBlock("Cell", cellType);
    }

    /// <summary>
    /// Gets the view type associated with the specified cell type.
    /// </summary>
    /// <param name="cellType">The cell type.</param>
    /// <returns>The mapped cell view type.</returns>
    public static Type GetCellViewType(Type cellType) => CustomCellMapping[cellType].Cell.ViewType;

    /// <summary>
    /// Gets the control to display as the specified group type.
    /// </summary>
    /// <param name="groupType">The group type.</param>
    /// <returns>A control representing the group view for the specified group type. If no custom group view is
    /// found, returns a default view indicating that no mapping was found.</returns>
    public static Control GetGroupView(Type groupType)
    {
        if (!CustomCellMapping.TryGetValue(groupType, out var mapping))
        {
            return GetNotMappedTextBlock("Group", groupType);
        }

        return mapping.Group.Factory();
    }

    /// <summary>
    /// Gets the view type associated with the specified group type.
    /// </summary>
    /// <param name="groupType">The group type.</param>
    /// <returns>The mapped group view type.</returns>
    public static Type GetGroupViewType(Type groupType) => CustomCellMapping[groupType].Group.ViewType;

    /// <summary>
    /// Avalonia calls Build only for data that Match accepted. Both go through
    /// TryGetHeaderRegistration, so the throw is reached only if the table changed in between or
    /// Build was called directly.
    /// </summary>
    public Control Build(object data)
    {
        if (data is not ColumnHeaderViewModel headerViewModel ||
            !TryGetHeaderView(headerViewModel, out var header))
        {
            throw new UnreachableException();
        }

        return header;
    }

    // match only if has specified column header template
    public bool Match(object data)
        => data is ColumnHeaderViewModel headerViewModel &&
           TryGetHeaderRegistration(headerViewModel, out _);

    public static bool TryGetHeaderView(ColumnHeaderViewModel headerViewModel, out Control view)
    {
        // Unset on failure, so callers must check the return value before using view.
        view = null!;

        if (!TryGetHeaderRegistration(headerViewModel, out var header))
        {
            return false;
        }

        view = header.Factory();
        // The header view binds against the header view model it was created for.
        view.DataContext = headerViewModel;

        return true;
    }

    private static bool TryGetHeaderRegistration(ColumnHeaderViewModel headerViewModel, out ColumnViewRegistration.RegisteredView header)
    {
        header = default;

        var columnType = headerViewModel.EffectiveColumnType;

        if (columnType is null)
        {
            return false;
        }

        // A registration that names ColumnHeaderView counts as no custom header. Match then
        // returns false, and the grid's own header template is used.
        if (!CustomCellMapping.TryGetValue(columnType, out var mapping) ||
            mapping.Header is not { } headerRegistration ||
            headerRegistration.ViewType == typeof(ColumnHeaderView))
        {
            return false;
        }

        header = headerRegistration;

        return true;
    }

    private static TextBlock GetNotMappedTextBlock(string mapType, Type cellType)
    {
        return new TextBlock()
        {
            Text = $"No {mapType} Mapping found for: {cellType.Name}"
        };
    }

    private static ColumnViewRegistration.RegisteredView? CreateHeaderView(
        Type? headerViewType,
        Func<Control>? headerViewFactory)
    {
        // A header needs both a type and a factory. If either is null, the column has no header
        // entry.
        if (headerViewType == null || headerViewFactory == null)
        {
            return null;
        }

        return new ColumnViewRegistration.RegisteredView(headerViewType, headerViewFactory);
    }
}
