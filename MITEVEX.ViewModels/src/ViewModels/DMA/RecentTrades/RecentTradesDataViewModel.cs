/*
 * Keeps a newest-first list of at most 100 live trades for one instrument, ready for display. The
 * constructor registers OnTrade with InstrumentsService. OnTrade pushes each trade into a subject,
 * and the subject's pipeline hands batches to UpdateTrades on the UI thread. Dispose tears down
 * the pipeline and then sends an unsubscribe for the same instrument. With a null instrument,
 * nothing is subscribed and the list stays empty.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using static MITEVEX.ViewModels.Services.DesktopServices;
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;

namespace MITEVEX.ViewModels.ViewModels.DMA.RecentTrades;

public partial class RecentTradesDataViewModel : ObservableObject, IDisposable
{
    private readonly IDisposable _tradeDisposable;

    [ObservableProperty]
    public partial int PricePrecision { get; private set; }

    [ObservableProperty]
    public partial int QuantityPrecision { get; private set; }

    public SWInstrumentDTO? SelectedInstrument { get; private set; } = null;

    private readonly Subject<SWTradeDTO> _tradeSubject = new();

    public ObservableCollection<RecentTradesViewModelItem> Trades { get; } = new();

    public RecentTradesDataViewModel(SWInstrumentDTO? instrument)
    {
        SelectedInstrument = instrument;

        // With no instrument, the pipeline is never built and _tradeDisposable stays null, which
        // is why Dispose uses a null-conditional call.
        if (instrument == null) return;

        // Both precisions come from the instrument's step sizes and are handed to every item that
        // UpdateTrades creates.
        PricePrecision = NumberUtils.GetDecimals(instrument.PriceStepSize);
        QuantityPrecision = NumberUtils.GetDecimals(instrument.QuantityStepSize);

        // Trades are gathered into 100 ms windows, so the collection changes at most once per
        // window. Windows with no trades are dropped. ObserveOn moves the collection edits onto
        // the UI scheduler.
        _tradeDisposable = _tradeSubject
            .Buffer(TimeSpan.FromMilliseconds(100))
            .Where(x => x.Count > 0)
            .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
            .Do(x => UpdateTrades(x))
            .Subscribe();

        SubscribeToTrades(MITEVEX.Models.EngineModels.SWSubscribeType.SUBSCRIBE, instrument);
    }

    private Task SubscribeToTrades(SWSubscribeType type, SWInstrumentDTO instrument)
        => InstrumentsService.SubscribeToSWTrades(type, instrument, OnTrade);

    private Task OnTrade(SWTradeDTO trade)
    {
        _tradeSubject.OnNext(trade);

        return Task.CompletedTask;
    }

    private void UpdateTrades(IEnumerable<SWTradeDTO> trades)
    {
        foreach (var trade in trades)
        {
            var isHigher = false;
            var isLower = false;

            // Each trade is compared with Trades[0], the newest item, which may be one inserted
            // earlier in the same batch. For example, 10.0 followed by 10.5 sets isHigher. An
            // equal price, or the very first trade, leaves both flags false.
            if (Trades.Any())
            {
                var bevTrade = Trades[0];

                isHigher = trade.Price > bevTrade.Price;
                isLower = trade.Price < bevTrade.Price;
            }

            Trades.Insert(0, new RecentTradesViewModelItem(trade, isHigher, isLower, PricePrecision, QuantityPrecision));
        }

        // Trimming runs once per batch and removes from the end, where the oldest items are. For
        // example, 98 items plus 5 new ones gives 103, so three are removed.
        while (Trades.Count > 100)
        {
            Trades.RemoveAt(Trades.Count - 1);
        }
    }
    public void Dispose()
    {
        _tradeDisposable?.Dispose();

        // No unsubscribe is sent without an instrument, because the constructor never subscribed.
        if (SelectedInstrument == null) return;

        SubscribeToTrades(MITEVEX.Models.EngineModels.SWSubscribeType.UNSUBSCRIBE, SelectedInstrument);
    }
}
