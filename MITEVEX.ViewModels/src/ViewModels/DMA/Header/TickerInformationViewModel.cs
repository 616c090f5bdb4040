/*
 * Feeds a ticker header with the live price, 24-hour statistics and funding figures for one
 * instrument. The constructor wires three subjects (trades, trade metadata, engine settings) into
 * Rx pipelines that thin out updates, move to the main-thread scheduler and write the observable
 * properties. It then registers callbacks with the instruments and engine settings services, and
 * those callbacks push into the subjects. DisposeAsync first disposes the pipelines and then
 * unregisters the callbacks. A relay command opens a dialog with the funding rate history.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding;
using MITEVEX.ViewModels.ViewModels.Instruments;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace MITEVEX.ViewModels.ViewModels.DMA.Header;
using ReactiveUI;

public partial class TickerInformationViewModel : ViewModelBase, IAsyncDisposable
{
    public InstrumentViewModel? Instrument { get; private set; }

    private Subject<SWTradeMetadatumDTO> _metaDataSubject = new();
    private CompositeDisposable _disposables = new();
    private Subject<SWTradeDTO> _tradeSubject = new();
    private Subject<EngineSettingsDTO> _engineSettingsSubject = new();

    [ObservableProperty] public partial decimal? LastPrice { get; private set; }
    [ObservableProperty] public partial bool LastPriceIncreased { get; private set; }
    [ObservableProperty] public partial bool LastPriceDecreased { get; private set; }
    [ObservableProperty] public partial decimal? PriceChange { get; private set; }
    [ObservableProperty] public partial decimal? HighPrice { get; private set; }
    [ObservableProperty] public partial decimal? LowPrice { get; private set; }
    [ObservableProperty] public partial decimal? VolumeDefaultCurrency { get; private set; }
    [ObservableProperty] public partial decimal? VolumeUserCurrency { get; private set; }
    [ObservableProperty] public partial decimal? OpenInterestDefaultCurrency { get; private set; }
    [ObservableProperty] public partial decimal? OpenInterestUserCurrency { get; private set; }
    [ObservableProperty] public partial decimal? FundingRate { get; private set; }
    [ObservableProperty] public partial TimeSpan? FundingInterval { get; private set; }
    [ObservableProperty] public partial decimal? FundingAPR { get; private set; }
    [ObservableProperty] public partial string? DefaultCurrency { get; private set; }
    [ObservableProperty] public partial string? UserCurrency { get; private set; }
    [ObservableProperty] public partial int PricePrecision { get; private set; }

    public TickerInformationViewModel(InstrumentViewModel? instrumentVM)
    {
        // With no instrument the constructor returns before building any pipeline or registering
        // any callback, so every property keeps its default value.
        if (instrumentVM is null)
        {
            return;
        }

        Instrument = instrumentVM;

        DefaultCurrency = instrumentVM.Instrument.GetDefaultQuantityCurrency();
        UserCurrency = DesktopServices.EngineSettingsService!.GetUserBaseCurrency();
        // The number of decimals shown for prices comes from the instrument's price step size, not
        // from the incoming prices.
        PricePrecision = NumberUtils.GetDecimals(instrumentVM.Instrument.PriceStepSize);

        // A change in engine settings replaces only the user currency label and leaves the
        // instrument's default currency as it is.
        _engineSettingsSubject
            .Select(x => x.UserBaseCurrency)
            .ObserveOn(RxApp.MainThreadScheduler)
            .BindTo(this, x => x.UserCurrency)
            .DisposeWith(_disposables);


        // Sample passes on just the latest trade in each 100 ms window, so a burst of trades
        // updates the price once, and a window with no trade emits nothing.
        _tradeSubject
            .Sample(TimeSpan.FromMilliseconds(100))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Select(x => x.Price)
            .Do(x =>
            {
                // This runs before BindTo, so LastPrice still holds the previous price. The flag
                // is sticky: once raised, it stays raised while the price is equal or higher, but
                // raising it needs a strictly higher price. For example, 100 then 101 sets it, a
                // second 101 keeps it, and 100 clears it. It is false when there is no previous
                // price.
                LastPriceIncreased = LastPriceIncreased
                    ? (LastPrice.HasValue && LastPrice.Value <= x)
                    : (LastPrice.HasValue && LastPrice.Value < x);
            })
            .Do(x =>
            {
                // This mirrors the increase flag. A flag that is already raised survives an equal
                // price, and a new flag needs a strictly lower price.
                LastPriceDecreased = LastPriceDecreased
                    ? (LastPrice.HasValue && LastPrice.Value >= x)
                    : (LastPrice.HasValue && LastPrice.Value > x);
            })
            .BindTo(this, x => x.LastPrice)
            .DisposeWith(_disposables);

        // CombineLatest emits nothing until the first sampled metadata arrives. After that, each
        // one-second tick emits again with the latest metadata, so the funding countdown is
        // recomputed every second even when no new metadata comes in.
        Observable.Interval(TimeSpan.FromSeconds(1))
            .CombineLatest(_metaDataSubject.Sample(TimeSpan.FromMilliseconds(500)))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Do(x =>
            {
                PriceChange = x.Second.Change24Hr;
                HighPrice = x.Second.High24Hr;
                LowPrice = x.Second.Low24Hr;
                VolumeDefaultCurrency = x.Second.Volume24HrInDefaultCurrency;
                VolumeUserCurrency = x.Second.Volume24HrInUserCurrency;
                OpenInterestDefaultCurrency = x.Second.OpenInterestInDefaultCurrency;
                OpenInterestUserCurrency = x.Second.OpenInterestInUserCurrency;
                FundingRate = x.Second.PredictedFundingRate;
                // This is the time left until the predicted funding. It turns negative once that
                // time has passed, and it is null when no time is predicted.
                FundingInterval = x.Second.PredictedFundingTimeUTC is not null ? x.Second.PredictedFundingTimeUTC.Value - DateTime.UtcNow : null;
                FundingAPR = x.Second.PredictedFundingAPR;
            })
            .Subscribe()
            .DisposeWith(_disposables);


        // These registrations come after the pipelines are built, so the first callbacks land in
        // subjects that are already wired.
        SubscribeToMetaData(SWSubscribeType.Enable, instrumentVM.Instrument);
        SubscribeToTrades(SWSubscribeType.Enable, instrumentVM.Instrument);

        DesktopServices.EngineSettingsService!.SubscribeToSettingsChanged(SWSubscribeType.Enable, OnEngineSettingsChanged);
    }

    /// <summary>
    /// The generated command awaits the dialog and disposes the history view model after the
    /// dialog's task completes. Any exception is logged and not rethrown.
    /// </summary>
    [RelayCommand]
    private async Task GetFundingHistory()
    {
        try
        {
            if (Instrument is null)
            {
                return;
            }

            string title = "Funding Rate History";
            var history = new HistoricalFundingViewModel(Instrument);

            await DesktopServices.WindowDialogService!.ShowDialog(new WindowDialogConfig
            {
                Title = title,
                Content = history,
                YesText = "Ok",
                MinimumSize = new(950, 750),
            });

            history.Dispose();
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger!.Error_UI(ex, $"{nameof(GetFundingHistory)}");
        }
    }

    private Task SubscribeToTrades(SWSubscribeType subscribeType, SWInstrumentDTO instrument) =>
        DesktopServices.InstrumentsService!.SubscribeToSWTrades(subscribeType, instrument, OnTrade);

    private Task SubscribeToMetaData(SWSubscribeType subscribeType, SWInstrumentDTO instrument) =>
        DesktopServices.InstrumentsService!.SubscribeToMetaData(subscribeType, instrument, OnMetaData);

    /// <summary>
    /// The callbacks only forward values. Sampling and the move to the main thread happen in the
    /// pipelines.
    /// </summary>
    private Task OnMetaData(SWTradeMetadatumDTO sWTradeMetadatumDTO)
    {
        _metaDataSubject.OnNext(sWTradeMetadatumDTO);
        return Task.CompletedTask;
    }

    private Task OnTrade(SWTradeDTO swTrade)
    {
        _tradeSubject.OnNext(swTrade);
        return Task.CompletedTask;
    }

    private Task OnEngineSettingsChanged(EngineSettingsDTO engineSettings)
    {
        _engineSettingsSubject.OnNext(engineSettings);
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        // The pipelines are disposed before unregistering, so values that still arrive in between
        // reach the subjects but update no property.
        _disposables?.Dispose();

        // The settings callback is disabled before the null check. The metadata and trade
        // subscriptions exist only when an instrument was given.
        DesktopServices.EngineSettingsService!.SubscribeToSettingsChanged(SWSubscribeType.Disable, OnEngineSettingsChanged);

        if (Instrument is null)
        {
            return;
        }

        await SubscribeToMetaData(SWSubscribeType.Disable, Instrument.Instrument);
        await SubscribeToTrades(SWSubscribeType.Disable, Instrument.Instrument);
    }
}
