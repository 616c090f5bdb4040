/*
 * Defines the arguments carried by a group-level expand or collapse change, and a two-parameter
 * grid type that fixes the row view model type for the three-parameter base grid.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reactive.Concurrency;
using DynamicData;

namespace VirtualGrid.Common;

/// <summary>
/// Event arguments for group level state changes.
/// </summary>
public readonly record struct GroupLevelStateChangedEventArgs(
    int Level,
    bool IsExpanded,
    bool PropagateToOtherLevels = true
);

/// <summary>
/// Callers name only the model and key types here; every constructor argument, including the
/// optional ones left null, goes to the base constructor unchanged.
/// </summary>
public sealed class VirtualGrid<T, TKey>: VirtualGrid<T,TKey, VirtualizedRowViewModel<T,TKey>> where T : class {   
    // Default constructor
    public VirtualGrid(
            ISourceCache<T, TKey> sourceCache, 
            Func<T, TKey> keySelector,
            IScheduler? projectionScheduler = null, 
            VirtualizingRowCollectionOptions<T, TKey>? virtualizingOptions = null,
            Func<TKey, string>? keyStringSelector = null,
            IEqualityComparer<TKey>? keyComparer = null)
            : base(sourceCache,keySelector,projectionScheduler,virtualizingOptions,keyStringSelector,keyComparer) {            
    }


    
}
