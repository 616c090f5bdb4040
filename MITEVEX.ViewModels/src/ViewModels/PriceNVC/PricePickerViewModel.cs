/*
 * Turns best bid and offer quotes for one instrument into two price ladders, each row offset from
 * the best price by a fractional increment taken from the UI settings. The constructor applies the
 * current settings and subscribes to later changes, then ties the open state of the picker to a
 * quote subscription with the instruments service. Quote callbacks only push into a subject, which
 * is sampled every 250 ms and applied on the main thread. Dispose removes the settings handler,
 * stops the sampling pipeline and, when an instrument was given, unsubscribes from quotes.
 */
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using MITEVEX.Core.Utilities;
using static MITEVEX.ViewModels.Services.DesktopServices;
using MITEVEX.ViewModels.ViewModels.Settings;
using MITEVEX.Core.ViewModels.ViewModels;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities;
using ReactiveUI.Binding.Generated;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm;
using MITEVEX.ViewModels.Services;

namespace MITEVEX.ViewModels.ViewModels.PriceNVC;

public partial class PricePickerViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Stays null when the constructor gets a null instrument, which Dispose checks before
    /// unsubscribing from quotes.
    /// </summary>
    private readonly SWInstrumentDTO _selectedInstrument = null!;
    [ObservableProperty] public partial bool IsPricePickerOpen { get; set; } = false;
    [ObservableProperty] public partial decimal? BestBid { get; private set; }
    [ObservableProperty] public partial decimal? BestOffer { get; private set; }
    [ObservableProperty] public partial decimal IncrementSize { get; private set; } = 1;
    [ObservableProperty] public partial decimal? Spread { get; private set; }
    [ObservableProperty] private IRelayCommand<decimal>? _setPriceCommand;
    [ObservableProperty] private IAsyncRelayCommand<decimal?>? _selectAndExecuteButtonCommand;
    [ObservableProperty] private bool _showSelectAndExecuteButtons = false;
    public ObservableCollection<decimal> PriceIncrements { get; private set; } = [];
    public ObservableCollection<PricePickerViewModelItem> Bids { get; private set; } = [];
    public ObservableCollection<PricePickerViewModelItem> Offers { get; private set; } = [];
    /// <summary>
    /// Decouples service callbacks from UI updates; the sampled pipeline built in the constructor
    /// is its only consumer.
    /// </summary>
    private readonly Subject<BBODTO> _bboSubject = new();
    private IDisposable? _bboSubscription;
    
    public PricePickerViewModel(SWInstrumentDTO instrument)
    {
        // Settings are applied before the null check, so even without an instrument the increment
        // list and rows with no price exist.
        var uiSettingsDTO = DesktopServices.UISettingsService.GetUISettingsClone();
        DesktopServices.UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.Subscribe, OnSettingsUpdated);
        OnSettingsUpdated(uiSettingsDTO);

        if (instrument == null)
        {
            return;
        }

        _selectedInstrument = instrument;

        // Tick used to round every ladder price; falls back to 1 when the instrument has no step
        // size.
        IncrementSize = instrument.PriceStepSize ?? 1;

         // WhenAnyValue also emits the current value, so construction first sends an unsubscribe
         // for the initial false, and each later toggle sends a subscribe or unsubscribe.
         this
            .WhenAnyValue(x => x.IsPricePickerOpen)
            // Don't open if instrument is null, causes exception on dispose
            .Where(_ => instrument != null)
            .Select(x => x ? SWSubscribeType.Subscribe : SWSubscribeType.Unsubscribe)
            .Do(x => SubscibeToInstrument(x, instrument!))
            .Subscribe()
            ;

        // Sample passes on only the latest quote in each 250 ms window, so ten quotes in one
        // window cause a single UpdateBBO, and a quiet window causes none.
        _bboSubscription = _bboSubject
            .Sample(TimeSpan.FromMilliseconds(250))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Do(UpdateBBO)
            .Subscribe()
            ;
    }


    private Task OnSettingsUpdated(UISettingsDTO dTO)
    {
        try
        {
            // Non-positive increments are dropped and the rest sorted ascending, so {0.002, -1,
            // 0.001} becomes [0.001, 0.002].
            var priceIncrements = dTO.PricingWidgetIncrement.Where(x => x > 0).Order();

            PriceIncrements.Clear();
            PriceIncrements.AddRange(priceIncrements);

            // Drops rows beyond the increment count and appends rows for new increments. Existing
            // rows keep their old distance until the next quote update rewrites them.
            while (Bids.Count > PriceIncrements.Count) Bids.RemoveAt(Bids.Count - 1);
            while (Offers.Count > PriceIncrements.Count) Offers.RemoveAt(Offers.Count - 1);
            // After the trimming above the count is zero or more, and new rows have a null price
            // until a quote fills them.
            Bids.AddRange(Enumerable.Range(Bids.Count, PriceIncrements.Count - Bids.Count).Select(x => new PricePickerViewModelItem(PriceIncrements[x], null, IncrementSize)));
            Offers.AddRange(Enumerable.Range(Offers.Count, PriceIncrements.Count - Offers.Count).Select(x => new PricePickerViewModelItem(PriceIncrements[x], null, IncrementSize)));
        }
        catch (Exception ex)
        {
            // Failures are logged, and the method still returns a completed task to the settings
            // service.
            GlobalServices.Logger.Error_UI(ex);
        }

        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task ShowSettings()
    {
        try
        {
            await SettingsViewModel.ShowUserSettingsDialog(SettingsViewPage.InputBoxes);
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex);
        }
    }

    private Task SubscibeToInstrument(SWSubscribeType type, SWInstrumentDTO instrument)
    {
        return DesktopServices
            .InstrumentsService
            .SubcribeToBBO(type, instrument, OnBBOCallback);
    }

    private Task OnBBOCallback(BBODTO bbo)
    {
        _bboSubject.OnNext(bbo);
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void OpenPricePicker()
    {
        try
        {
            IsPricePickerOpen = true;
        }
        catch (Exception ex)
        {
            GlobalServices.Logger.Error_UI(ex);
        }
      
    }

    private void UpdateBBO(BBODTO bboDTO)
    {
        try
        {
            // Rows are only recomputed when the bid differs from the last applied one; an
            // unchanged bid leaves them as they are.
            if (BestBid != bboDTO.Bid)
            {
                // Number will be off center. I.E -10bps = .001
                // bps = Best * (1 - 10bps)
                BestBid = bboDTO.Bid;

                // Rebuilds when the row count no longer matches the increments; otherwise rows are
                // updated in place, so objects bound by the view are kept.
                if (Bids == null || Bids.Count != PriceIncrements.Count)
                {
                    Bids.Clear();
                    // Each row sits below the best bid by a fraction of it: a bid of 100 with
                    // increment 0.001 gives 100 × 0.999 = 99.9 before RoundDownToNearestValue
                    // applies IncrementSize. A null bid makes the product null.
                    Bids.AddRange(PriceIncrements.Select(x => new PricePickerViewModelItem(x, (BestBid * (1 - x)).RoundDownToNearestValue(IncrementSize), IncrementSize)));
                }
                else
                {
                    for (int i = 0; i < PriceIncrements.Count; i++)
                    {
                        var price = (BestBid * (1 - PriceIncrements[i])).RoundDownToNearestValue(IncrementSize);
                        Bids[i].Update(PriceIncrements[i], price, IncrementSize);
                    }
                }
            }

            if (BestOffer != bboDTO.Offer)
            {
                BestOffer = bboDTO.Offer;
                // Offers use the increments in reverse, so with [0.001, 0.002] the offer rows run
                // 0.002 then 0.001 while bid rows run 0.001 then 0.002.
                var priceIncrements = new List<decimal>(PriceIncrements);
                priceIncrements.Reverse();

                if (Offers == null || Offers.Count != priceIncrements.Count)
                {
                    Offers.Clear();
                    Offers.AddRange(priceIncrements.Select(x => new PricePickerViewModelItem(x, (BestOffer * (1 + x)).RoundUpToNearestValue(IncrementSize), IncrementSize)));
                }
                else
                {
                    for (int i = 0; i < priceIncrements.Count; i++)
                    {
                        // An offer of 100 with increment 0.002 gives 100 × 1.002 = 100.2 before
                        // RoundUpToNearestValue applies IncrementSize.
                        var price = (BestOffer * (1 + priceIncrements[i])).RoundUpToNearestValue(IncrementSize);
                        Offers[i].Update(priceIncrements[i], price, IncrementSize);
                    }
                }
            }

            var spread = GetSpread(bboDTO);

            if (Spread != spread)
            {
                Spread = spread;
            }
        }
        catch (Exception ex)
        {
            // Emptying both ladders makes the count check fail on the next changed quote, so the
            // rows are rebuilt from scratch.
            Bids.Clear();
            Offers.Clear();
            GlobalServices.Logger.Error_UI(ex);
        }
    }

    private decimal? GetSpread(BBODTO bboDTO)
    {
        // Offer 100.05 and bid 100.00 give 0.05; if either side is null the spread is null.
        return bboDTO.Offer - bboDTO.Bid;
    }

    public void Dispose()
    {
        DesktopServices.UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.Unsubscribe, OnSettingsUpdated);
        // The sampling subscription is disposed before the subject completes, so no sampled quote
        // reaches UpdateBBO afterwards.
        _bboSubscription?.Dispose();
        _bboSubject.OnCompleted();
        if (_selectedInstrument == null)
        {
            return;
        }

        SubscibeToInstrument(SWSubscribeType.Unsubscribe, _selectedInstrument);
    }
}

public partial class PricePickerViewModelItem : ObservableObject
{
    /// <summary>
    /// Holds the fractional increment that produced the row, not a price.
    /// </summary>
    [ObservableProperty] private decimal _distanceFromBest;
    [ObservableProperty] private decimal? _price;
    /// <summary>
    /// This default is replaced straight away by the constructor's call to Update.
    /// </summary>
    [ObservableProperty] private decimal _incrementSize = 0.01m;

    public PricePickerViewModelItem(decimal distanceFromBest, decimal? price, decimal incrementSize)
    {
        Update(distanceFromBest, price, incrementSize);
    }

    /// <summary>
    /// Sets all three properties, raising a change notification for each; the constructor reuses it
    /// so new rows and updated rows are filled the same way.
    /// </summary>
    public void Update(decimal distanceFromBest, decimal? price, decimal incrementSize)
    {
        DistanceFromBest = distanceFromBest;
        Price = price;
        IncrementSize = incrementSize;
    }
}
