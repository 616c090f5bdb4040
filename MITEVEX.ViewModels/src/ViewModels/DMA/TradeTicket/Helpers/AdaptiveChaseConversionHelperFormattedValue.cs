#region

using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using MITEVEX.Models.Enums;
using MITEVEX.ViewModels.ViewModels;
using DynamicData;
using System.Reactive.Linq;

#endregion

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers;

/// <summary>
///     Abstract base class for Adaptive Chase order type formatters
///     Provides common functionality for ChaseDistance, ChaseClipSize, and ChaseMaxClipSize pickers
/// </summary>
public abstract partial class AdaptiveChaseConversionHelperFormattedValue : AlgoParameterConversionHelperFormattedValue
{
    protected Dictionary<AggressionLevel, decimal> _strategyValues = new();
    [ObservableProperty] public partial AggressionLevel Strategy { get; set; } = AggressionLevel.Aggressive;

    protected AdaptiveChaseConversionHelperFormattedValue(TicketDataViewModel ticketData,
        Dictionary<AggressionLevel, decimal> strategyValues) : base(ticketData)
    {
        UpdateStrategyValues(strategyValues);

        // WhenAnyValue emits the current Strategy at once, so overrides run during this base
        // constructor, before any derived constructor body has run.
        this.WhenAnyValue(x => x.Strategy)
            .Do(x => SetDefaultValueForStrategy(x))
            .Subscribe();
    }

    /// <summary>
    ///     Updates the strategy values dictionary
    /// </summary>
    public void UpdateStrategyValues(Dictionary<AggressionLevel, decimal> strategyValues)
    {
        // Keeps the caller's dictionary instance, so later changes the caller makes to it are seen
        // here.
        _strategyValues = strategyValues;
    }

    /// <summary>
    ///     Sets the default value based on the current strategy
    ///     Implemented by derived classes to handle specific value conversions
    /// </summary>
    protected abstract void SetDefaultValueForStrategy(AggressionLevel strategy);

    /// <summary>
    ///     Gets the value for a strategy from the cached dictionary
    /// </summary>
    protected bool TryGetStrategyValue(AggressionLevel strategy, out decimal value)
    {
        // A missing level returns false with value 0, and callers then leave the current value
        // untouched.
        return _strategyValues.TryGetValue(strategy, out value);
    }

    /// <summary>
    ///     Command called when user overrides the value
    /// </summary>
    [RelayCommand]
    private Task OverrideValue(decimal? fromValue)
    {
        // Custom is set before syncing, and the Strategy subscription then changes nothing unless
        // the dictionary holds a Custom entry.
        Strategy = AggressionLevel.Custom;
        return SyncValues(SelectedCurrency, fromValue);
    }
}
