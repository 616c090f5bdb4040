/*
 * Keeps an Adaptive Chase clip size or max clip size in the ticket's default quantity currency. It
 * scales the ticket's default quantity by the selected strategy's multiplier and floors the result
 * at instrument and ticket minimums. Defaults are recomputed when the default quantity changes,
 * when the base class sees the strategy change, and once for each newly selected ticket after its
 * first best bid arrives. On that best-bid path, a Custom strategy re-syncs from the
 * alternate-currency value instead of recomputing.
 */
#region

using MITEVEX.ViewModels.ViewModels;
using ReactiveUI;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.Enums;
using DynamicData;
using System.Reactive.Linq;

#endregion

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers;

/// <summary>
///     Handles ChaseClipSize and ChaseMaxClipSize parameter conversion for Adaptive Chase orders
///     Multiplies the default quantity by the multiplier of the selected strategy
///     ChaseClipSize uses 1x minimum, ChaseMaxClipSize uses 3x minimum
/// </summary>
public class AdaptiveChaseClipSizeHelper : AdaptiveChaseConversionHelperFormattedValue
{
    private readonly bool _isMaxClipSize;

    public AdaptiveChaseClipSizeHelper(TicketDataViewModel ticketData,
        Dictionary<AggressionLevel, decimal> strategyValues, bool isMaxClipSize) : base(ticketData, strategyValues)
    {
        InitClipSize(ticketData);
        _isMaxClipSize = isMaxClipSize;
        // WhenAnyValue emits the current quantity on subscription as well as on later changes, so
        // the default is recomputed from the start.
        this.WhenAnyValue(x => x.TicketData.QuantityDefault)
            .Do(x => SetDefaultValueForStrategy(Strategy))
            .Subscribe();
        // Switch drops the wait on an earlier ticket when TicketData changes, so only the latest
        // ticket's first non-null BestBid triggers the update, and that update runs on the main
        // thread.
        Observable.Switch(this.WhenAnyValue(x => x.TicketData)
            .WhereNotNull()
            .Where(x => x.SelectedInstrument is not null)
            .Do(x => InitClipSize(x))
            .Select(x => x.WhenAnyValue(x => x.BestBid).WhereNotNull().Take(1)))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Select(async x =>
            {
                if (Strategy is not AggressionLevel.Custom)
                    SetDefaultValueForStrategy(Strategy);
                else
                    await SyncValues(AlternateCurrency, ValueInAlternateCurrency);
            })
            .Subscribe();
    }


    public override string GetFormattedText()
    {
        return GetDefaultFormattedText();
    }

    /// <summary>
    ///     Sets the default value based on the current strategy
    ///     Multiplies quantity by multiplier for the specific strategy
    /// </summary>
    protected override void SetDefaultValueForStrategy(AggressionLevel strategy)
    {
        // A strategy missing from the dictionary leaves the current value unchanged.
        if (!_strategyValues.TryGetValue(strategy, out var multiplier)) return;

        var quantity = TicketData.QuantityDefault;
        if (quantity is null) ValueInDefaultCurrency = null;
        else
        {
            decimal? value = quantity.Value * multiplier;
            if (value is not null)
            {
                // Max clip size is floored at three times each minimum and clip size at one times.
                // For example, quantity 100 with multiplier 0.2 gives 20, and a MinQuantity of 10
                // for a max clip size lifts it to 30.
                var priceMultiplier = _isMaxClipSize ? 3 : 1;
                value = Math.Max(value.Value, (TicketData.SelectedInstrument?.Instrument?.MinQuantity ?? 0) * priceMultiplier);
                value = Math.Max(value.Value, (TicketData.MinValueInDefaultQuantityCurrency ?? 0) * priceMultiplier);
            }

            // Passes the default-currency increment to the rounding helper, falling back to 1m
            // when no increment is set.
            ValueInDefaultCurrency = NumberUtils.RoundToNearestValue(value, IncrementSizeDefaultCurrency ?? 1m);
        }
    }

    protected override Task SyncValues(string fromCurrency, decimal? fromValue)
    {
        return SyncClipSizeValues(fromCurrency, fromValue);
    }
}
