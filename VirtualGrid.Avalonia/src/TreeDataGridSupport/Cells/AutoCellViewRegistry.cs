/*
 * Maps a grid type and column key to the Avalonia control that shows a cell. Controls come either
 * from explicit registrations or from a view type name derived by convention from the grid type.
 * Registrations live in a static ordinal dictionary keyed by GetKey, so registering the same pair
 * again replaces the earlier factory. TryCreate looks only at registrations, while
 * TryCreateByConvention resolves the derived assembly-qualified name with Type.GetType and
 * instantiates it through a parameterless constructor.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;

namespace VirtualGrid.Avalonia.TreeDataGridSupport.Cells;

public static class AutoCellViewRegistry
{
    private static readonly Dictionary<string, Func<Control>> Factories = new(StringComparer.Ordinal);

    public static string GetKey(Type gridType, string columnKey)
    {
        // Example: type Acme.OrdersGrid with column "Price" gives "Acme.OrdersGrid:Price".
        return $"{gridType.FullName}:{columnKey}";
    }

    public static string GetGroupHeaderColumnKey(string columnKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(columnKey);
        // Example: "Price" becomes "PriceGroupHeader", which is then used as an ordinary column
        // key in the naming convention.
        return $"{columnKey}GroupHeader";
    }

    public static string GetGroupHeaderViewTypeName(Type gridType, string columnKey)
    {
        return GetConventionalViewTypeName(gridType, GetGroupHeaderColumnKey(columnKey));
    }

    public static void Register(Type gridType, string columnKey, Type viewType)
    {
        ArgumentNullException.ThrowIfNull(gridType);
        ArgumentNullException.ThrowIfNull(viewType);
        // The factory defers creation, so each TryCreate call builds a new view instance.
        Register(gridType, columnKey, () => Instantiate(viewType));
    }

    public static void Register(Type gridType, string columnKey, Func<Control> factory)
    {
        ArgumentNullException.ThrowIfNull(gridType);
        ArgumentException.ThrowIfNullOrWhiteSpace(columnKey);
        ArgumentNullException.ThrowIfNull(factory);

        Factories[GetKey(gridType, columnKey)] = factory;
    }

    public static bool TryCreate(Type gridType, string columnKey, out Control control)
    {
        if (Factories.TryGetValue(GetKey(gridType, columnKey), out var factory))
        {
            control = factory();
            return true;
        }

        // On failure the out value is null despite its type, so callers must check the return
        // value first.
        control = null!;
        return false;
    }

    public static Control? TryCreateByConvention(Type gridType, string columnKey)
    {
        var viewTypeName = Type.GetType(GetConventionalViewTypeName(gridType, columnKey));

        // Returns null when no type of that name can be loaded, or when it is not a Control.
        if (viewTypeName is null || !typeof(Control).IsAssignableFrom(viewTypeName))
        {
            return null;
        }

        return Instantiate(viewTypeName);
    }

    public static string GetConventionalViewTypeName(Type gridType, string columnKey)
    {
        ArgumentNullException.ThrowIfNull(gridType);
        ArgumentException.ThrowIfNullOrWhiteSpace(columnKey);

        var gridTypeCopy = gridType;
        var typeName = gridTypeCopy.Name;
        var nameSpace = gridTypeCopy.Namespace ?? string.Empty;

        // Generic type names carry a backtick suffix (for example "Grid`1"), so the loop walks up
        // base types until a non-generic name is found or no base remains, keeping the last known
        // namespace.
        while (typeName.Contains('`'))
        {
            if (gridTypeCopy.BaseType is null)
            {
                break;
            }

            gridTypeCopy = gridTypeCopy.BaseType;
            typeName = gridTypeCopy.Name;
            nameSpace = gridTypeCopy.Namespace ?? nameSpace;
        }

        nameSpace = ReplaceNamespaceSegments(nameSpace);

        // Example: Acme.ViewModels.OrdersGridViewModel with column "Price" gives namespace
        // Acme.Views, then "Acme.Views.Cells.OrdersGridView", then
        // "Acme.Views.Cells.OrdersGridPriceCellView"; a name not ending in "View" gets no column
        // key appended.
        var viewNamespaceWithName = $"{nameSpace}.Cells.{typeName}".Replace("ViewModel", "View", StringComparison.Ordinal);
        
        if (viewNamespaceWithName.EndsWith("View", StringComparison.Ordinal))
        {
            viewNamespaceWithName = viewNamespaceWithName[..^"View".Length] + columnKey + "CellView";
        }

        //Get the assembly qualified name.

        var assemblyQualifiedName = gridTypeCopy.AssemblyQualifiedName;

        if (assemblyQualifiedName is null || gridTypeCopy.FullName is null)
        {
            //Should never happen, but we need to handle it gracefully.
            return viewNamespaceWithName;
        }
        
        // Replacing only the full name keeps the assembly part of the qualified name, so
        // Type.GetType searches the grid type's assembly.
        var result = assemblyQualifiedName.Replace(gridTypeCopy.FullName, viewNamespaceWithName, StringComparison.Ordinal);

        result = result.Replace("ViewModel", "View", StringComparison.Ordinal);
        
        return result;
    }

    private static Control Instantiate(Type viewType)
    {
        // Activator throws if there is no public parameterless constructor; the exception below
        // covers a created object that is not a Control.
        if (Activator.CreateInstance(viewType) is Control control)
        {
            return control;
        }

        throw new InvalidOperationException(
            $"Unable to create view '{viewType.FullName}'. Ensure it inherits from Control and has a public parameterless constructor.");
    }

    private static string ReplaceNamespaceSegments(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        // Inner and trailing ".ViewModels" or ".Models" segments become ".Views", for example
        // "Acme.Models" becomes "Acme.Views".
        var result = value.Replace(".ViewModels.", ".Views.", StringComparison.Ordinal)
                          .Replace(".Models.", ".Views.", StringComparison.Ordinal);

        if (result.EndsWith(".ViewModels", StringComparison.Ordinal))
        {
            result = result[..^".ViewModels".Length] + ".Views";
        }

        if (result.EndsWith(".Models", StringComparison.Ordinal))
        {
            result = result[..^".Models".Length] + ".Views";
        }

        return result;
    }
}
