/*
 * Passes each ColumnViewRegistration in an attached collection to
 * ElementMappings.MapCustomCellView, first when Initialize runs and again for items added later. A
 * static set remembers attached instances, so calling Initialize twice on one collection neither
 * registers its items again nor subscribes a second handler. Removing items from the collection
 * does not undo any mapping.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace VirtualGrid.Avalonia.Views.DataGrid;

/// <summary>
/// Provides helpers for wiring <see cref="ColumnViewRegistration"/> definitions into the global column template registry.
/// </summary>
public static class ColumnMappingsRegistration
{
    private static readonly HashSet<ColumnViewMappingCollection> AttachedCollections = [];

    /// <summary>
    /// Registers XAML-authored column mappings and keeps them synchronised with future updates.
    /// </summary>
    public static void Initialize(ColumnViewMappingCollection collection)
    {
        if (collection == null)
        {
            throw new ArgumentNullException(nameof(collection));
        }

        // HashSet.Add returns false for an instance already attached, which ends the call before
        // any registration or subscription.
        if (!AttachedCollections.Add(collection))
        {
            return;
        }

        RegisterMappings(collection);
        collection.CollectionChanged += OnCollectionChanged;
    }

    private static void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Remove and Reset notifications carry no new items, so they register nothing.
        if (e.NewItems == null || e.NewItems.Count <= 0)
        {
            return;
        }

        RegisterMappings(e.NewItems.OfType<ColumnViewRegistration>());
    }

    private static void RegisterMappings(ColumnViewMappingCollection collection)
    {
        // The cast makes overload resolution pick the IEnumerable overload instead of calling this
        // method again.
        RegisterMappings(collection as IEnumerable<ColumnViewRegistration>);
    }

    private static void RegisterMappings(IEnumerable<ColumnViewRegistration>? registrations)
    {
        if (registrations == null)
        {
            return;
        }

        foreach (var registration in registrations)
        {
            ElementMappings.MapCustomCellView(registration);
        }
    }
}
