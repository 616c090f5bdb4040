/*
 * Drives the Adaptive Chase distance picker, where each strategy maps directly to a distance. That
 * distance is written into the alternate currency, and SyncChaseDistance then converts it to the
 * other currency. Both the per-ticket best-bid pipeline and the constructor's check for an
 * existing best bid apply the strategy default unless the strategy is Custom. Both then sync from
 * the alternate-currency value.
 */
#region

using MITEVEX.ViewModels.ViewModels;
using ReactiveUI;
using MITEVEX.Models.Enums;
using DynamicData;
using System.Reactive.Linq;

#endregion

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers;

/// <summary>
///     Handles ChaseDistance parameter conversion for Adaptive Chase orders
/// </summary>
public class AdaptiveChaseDistanceHelper : AdaptiveChaseConversionHelperFormattedValue
{
    public AdaptiveChaseDistanceHelper(TicketDataViewModel ticketData,
        Dictionary<AggressionLevel, decimal> strategyValues) : base(ticketData, strategyValues)
    {
        InitChaseDistance(ticketData);
        // Unlike the clip-size helper, this path syncs even after applying a default. The default
        // is written only to the alternate currency, so the other side has to be derived from it.
        Observable.Switch(this.WhenAnyValue(x => x.TicketData)
            .WhereNotNull()
            .Where(x => x.SelectedInstrument is not null)
            .Do(x => InitChaseDistance(x))
            .Select(x => x.WhenAnyValue(x => x.BestBid).WhereNotNull().Take(1)))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Select(async x =>
            {
                if (Strategy is not AggressionLevel.Custom)
                    SetDefaultValueForStrategy(Strategy);
                await SyncValues(AlternateCurrency, ValueInAlternateCurrency);
            })
            .Subscribe();

        // Applies the default at once when the ticket already has a best bid. The returned sync
        // task is started but not awaited here.
        if (ticketData is not null)
        {
            if (ticketData.BestBid.HasValue)
            {
                if (Strategy is not AggressionLevel.Custom)
                    SetDefaultValueForStrategy(Strategy);
                SyncValues(AlternateCurrency, ValueInAlternateCurrency);
            }
        }
    }

    /// <summary>
    ///     Gets the chase distance for a specific strategy
    /// </summary>
    public bool TryGetChaseDistance(AggressionLevel strategy, out decimal chaseDistance)
    {
        return TryGetStrategyValue(strategy, out chaseDistance);
    }

    /// <summary>
    ///     Gets the formatted display text
    /// </summary>
    public override string GetFormattedText()
    {
        return GetDefaultFormattedText();
    }

    /// <summary>
    ///     Sets the default value based on the current strategy
    /// </summary>
    protected override void SetDefaultValueForStrategy(AggressionLevel strategy)
    {
        // A missing strategy key leaves the value untouched. Otherwise the stored distance is used
        // as it is, with no quantity scaling or minimum.
        if (!TryGetStrategyValue(strategy, out var chaseDistance)) return;

        ValueInAlternateCurrency = chaseDistance;
    }

    protected override Task SyncValues(string fromCurrency, decimal? fromValue)
    {
        return SyncChaseDistance(fromCurrency, fromValue);
    }
}
