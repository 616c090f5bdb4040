/*
 * Maps column presentation requests to ICustomColumnType instances. Two tables share one lock. The
 * first maps presentation key types to factories; it is seeded with the inbuilt keys and filled
 * lazily for other key types. The second maps value types to registrations. Resolve picks a column
 * for a header in three steps: the header's explicit column type through Create, then a
 * registration matching the value type, then a plain text column. It then records the chosen key
 * on the header.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using VirtualGrid.Avalonia.TreeDataGridSupport.Columns;
using InbuiltColumnPresentations = VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnPresentations;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;
using AutoColumn = VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes.AutoColumn;
using BoolColumn = VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes.BoolColumn;
using ContextMenuColumn = VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes.ContextMenuColumn;
using DateTimeColumn = VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes.DateTimeColumn;
using DecimalColumn = VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes.DecimalColumn;
using PercentageColumn = VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes.PercentageColumn;
using ProgressColumn = VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes.ProgressColumn;
using TextColumn = VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes.TextColumn;

namespace VirtualGrid.Avalonia.TreeDataGridSupport;

public static class ColumnPresentationRegistry
{
    /// <summary>
    /// Maps a key type to its factory. RegisterKey writes here, and so does Create when it caches a
    /// generic factory for a key type that has none yet.
    /// </summary>
    private static readonly Dictionary<Type, Func<ICustomColumnType>> KeyFactories = [];
    /// <summary>
    /// Maps a value type to its registration. Register writes here and TryGetRegistration reads it.
    /// </summary>
    private static readonly Dictionary<Type, ColumnPresentationRegistration> Registrations = [];
    /// <summary>
    /// Guards both dictionaries. The factories themselves are invoked after the lock is released.
    /// </summary>
    private static readonly object Sync = new();

    /// <summary>
    /// Seeds the inbuilt keys so Create finds them directly instead of building the generic
    /// KeyedColumnType fallback.
    /// </summary>
    static ColumnPresentationRegistry()
    {
        RegisterKey<TextColumn>(() => new InbuiltColumnPresentations.TextColumn());
        RegisterKey<DateTimeColumn>(() => new InbuiltColumnPresentations.DateTimeColumn());
        RegisterKey<BoolColumn>(() => new InbuiltColumnPresentations.BoolColumn());
        RegisterKey<ContextMenuColumn>(() => new InbuiltColumnPresentations.ContextMenuColumn());
        RegisterKey<DecimalColumn>(() => new InbuiltColumnPresentations.DecimalColumn());
        RegisterKey<PercentageColumn>(() => new InbuiltColumnPresentations.PercentageColumn());
        RegisterKey<ProgressColumn>(() => new InbuiltColumnPresentations.ProgressColumn());
        RegisterKey<AutoColumn>(() => new InbuiltColumnPresentations.AutoColumn());
    }

    public static void RegisterKey<TKey>(Func<ICustomColumnType> factory)
        where TKey : ColumnPresentationKey
    {
        ArgumentNullException.ThrowIfNull(factory);

        lock (Sync)
        {
            // A later call for the same key type replaces the earlier factory, including an
            // inbuilt one.
            KeyFactories[typeof(TKey)] = factory;
        }
    }

    public static ICustomColumnType Create(Type key)
    {
        ArgumentNullException.ThrowIfNull(key);

        Func<ICustomColumnType>? factory;
        lock (Sync)
        {
            // For a key type with no factory, builds CreateKeyFactory<key> through reflection and
            // caches it, so reflection runs once per key type. A type that is neither registered
            // nor a ColumnPresentationKey leaves factory null.
            if (!KeyFactories.TryGetValue(key, out factory) && typeof(ColumnPresentationKey).IsAssignableFrom(key))
            {
                factory = (Func<ICustomColumnType>)typeof(ColumnPresentationRegistry)
                    .GetMethod(nameof(CreateKeyFactory), BindingFlags.Static | BindingFlags.NonPublic)!
                    .MakeGenericMethod(key)
                    .Invoke(null, null)!;
                KeyFactories.Add(key, factory);
            }
        }

        // The factory runs on every call, so each column gets a fresh instance.
        if (factory is not null)
            return factory();

        // Fallback for a concrete column class passed directly; Activator.CreateInstance needs a
        // public parameterless constructor on it.
        if (typeof(ICustomColumnType).IsAssignableFrom(key)
            && Activator.CreateInstance(key) is ICustomColumnType column)
        {
            return column;
        }

        throw new InvalidOperationException(
            $"Column type '{key}' must be a presentation key or implement {nameof(ICustomColumnType)}.");
    }

    /// <summary>
    /// Generic target of the reflection lookup in Create. Its name and its static non-public
    /// binding must stay in step with that lookup.
    /// </summary>
    private static Func<ICustomColumnType> CreateKeyFactory<TKey>()
        where TKey : ColumnPresentationKey
    {
        return () => new KeyedColumnType<TKey>();
    }

    internal static ICustomColumnType Resolve(ColumnHeaderViewModel header, Type valueType)
    {
        // An explicit ColumnType wins, and Create may throw for it. Otherwise a value-type
        // registration with a factory is used, otherwise TextColumn. For example, a header with no
        // ColumnType over an int? value uses a factory registered for int.
        var column = header.ColumnType is { } columnType
            ? Create(columnType)
            : TryGetColumnFactory(valueType, out var fallbackFactory) && fallbackFactory is not null
                ? fallbackFactory()
                : new InbuiltColumnPresentations.TextColumn();

        // Records the key of the column actually built, including when the default text column was
        // chosen.
        header.ResolvedColumnType = column.Key;
        return column;
    }

    /// <summary>
    /// A null factory still registers the type; TryGetColumnFactory shows its effect.
    /// </summary>
    public static void Register<TValue>(Func<ICustomColumnType>? columnFactory = null)
    {
        Register(new ColumnPresentationRegistration(
            typeof(TValue),
            columnFactory));
    }

    public static void Register(ColumnPresentationRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registration);

        lock (Sync)
        {
            // Keyed by ValueType, so registering the same type again replaces its entry.
            Registrations[registration.ValueType] = registration;
        }
    }

    public static bool TryGetColumnFactory(Type valueType, out Func<ICustomColumnType>? factory)
    {
        ArgumentNullException.ThrowIfNull(valueType);

        // Only the first matching registration is consulted. If its factory is null the method
        // returns false without looking further, so Resolve falls back to the text column even
        // when a broader registered type has a factory.
        if (TryGetRegistration(valueType, out var registration) && registration.ColumnFactory is not null)
        {
            factory = registration.ColumnFactory;
            return true;
        }

        factory = null;
        return false;
    }

    private static bool TryGetRegistration(Type valueType, out ColumnPresentationRegistration? registration)
    {
        lock (Sync)
        {
            if (Registrations.TryGetValue(valueType, out registration))
                return true;

            // Lets a registration for int also serve int?. Nullable.GetUnderlyingType returns null
            // for non-nullable types, which skips this step.
            var nullableUnderlyingType = Nullable.GetUnderlyingType(valueType);
            if (nullableUnderlyingType is not null &&
                Registrations.TryGetValue(nullableUnderlyingType, out registration))
            {
                return true;
            }

            // Last resort: the first registered type that valueType can be assigned to, in
            // dictionary enumeration order. With both object and a base class registered, either
            // may win.
            foreach (var item in Registrations)
            {
                if (item.Key.IsAssignableFrom(valueType))
                {
                    registration = item.Value;
                    return true;
                }
            }
        }

        registration = null;
        return false;
    }
}

/// <summary>
/// Pairs a value type with an optional factory for the columns that show it.
/// </summary>
public sealed record ColumnPresentationRegistration(
    Type ValueType,
    Func<ICustomColumnType>? ColumnFactory);
