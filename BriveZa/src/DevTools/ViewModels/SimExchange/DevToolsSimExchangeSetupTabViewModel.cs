/*
 * Drives a dev-tools tab that sets up one simulated exchange instrument from a real one. The
 * constructor loads defaults from a new SimulationConfiguration, then subscribes to the selection
 * button's selected instrument. Each selection copies the instrument's currencies and limits into
 * the instrument editor. It also starts an asynchronous pass that takes the quantity step, listens
 * to live prices for up to two seconds to get a mid price, and derives a mean trade size. The add
 * command is enabled while an instrument is selected. It sends the current fields and the editor's
 * built instrument to the simulated exchange bob.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.Engine.Exchanges.SimExchange;
using MITEVEX.Engine.Exchanges.SimExchange.Matching;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DMA.Header;
using MITEVEX.ViewModels.ViewModels.Instruments;
using ExchangeName = MITEVEX.WebService.Models.ExchangeName;
using ExchangeSite = MITEVEX.WebService.Models.ExchangeSite;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;

namespace BriveZa.DevTools.ViewModels.SimExchange;

public partial class DevToolsSimExchangeSetupTabViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Kept so Dispose can stop the reactions to selection changes.
    /// </summary>
    private readonly IDisposable _selectedInstrumentSubscription;
    /// <summary>
    /// Last selection seen by the subscription; AddInstrument does nothing while it is null.
    /// </summary>
    private InstrumentViewModel? _selectedInstrument;

    [ObservableProperty] private string symbolExchange = string.Empty;
    /// <summary>
    /// Drives the add command's CanExecute and is true exactly when the selection is not null.
    /// </summary>
    [ObservableProperty] public partial bool CanAddInstrument { get; set; }

    /// <summary>
    /// Builds a new list on each read, holding the enum values in declared order.
    /// </summary>
    public List<SimulatedVolatility> VolatilityOptions => Enum.GetValues<SimulatedVolatility>().ToList();
    public List<SimulatedTrend> TrendOptions => Enum.GetValues<SimulatedTrend>().ToList();
    public List<SimulatedThroughput> ThroughputOptions => Enum.GetValues<SimulatedThroughput>().ToList();
    /// <summary>
    /// SetConfigurationDefaults picks index 0, so this list must not be empty.
    /// </summary>
    public List<IFeeProvider> FeeProviderOptions { get; } = [
        new FeeProvider ()
    ];

    [ObservableProperty] private SimulatedVolatility volatility;
    [ObservableProperty] private SimulatedTrend trend;
    [ObservableProperty] private SimulatedThroughput throughput;
    [ObservableProperty] private decimal stepSize;
    [ObservableProperty] private int quoteCurrencyDecimalPlaces;
    [ObservableProperty] private double midPrice;
    [ObservableProperty] private int bookDepth;
    [ObservableProperty] private double priceLevelDistance;
    [ObservableProperty] private int timerIntervalMilliseconds;
    /// <summary>
    /// The initializers here are overwritten by SetConfigurationDefaults in the constructor.
    /// </summary>
    [ObservableProperty] private int seed = 0;
    [ObservableProperty] private double meanTradeSize = 0.03d;
    [ObservableProperty] private IFeeProvider feeProvider;

    public SimExchangeInstrumentEditorViewModel InstrumentEditor { get; }
    public ICommand AddInstrumentCommand { get; }
    public InstrumentSelectionButtonViewModel InstrumentSelection { get; }

    public DevToolsSimExchangeSetupTabViewModel(
        InstrumentSelectionService selectionService,
        ApiKeyWithExchangeSource apiKeyViewModelProvider,
        DataGridConfigurationManager dataGridConfigurationManager)
    {
        InstrumentEditor = new SimExchangeInstrumentEditorViewModel
        {
            CurrenciesEditable = true
        };

        InstrumentSelection = new InstrumentSelectionButtonViewModel(
            selectionService,
            apiKeyViewModelProvider,
            dataGridConfigurationManager);

        // Must run before the subscription, because WhenAnyValue emits the current selection at
        // once and the handler reads StepSize and MidPrice.
        SetConfigurationDefaults();

        _selectedInstrumentSubscription = this.WhenAnyValue(x => x.InstrumentSelection.SelectedInstrument!)
            .Subscribe(selectedInstrument =>
            {
                _selectedInstrument = selectedInstrument;
                CanAddInstrument = selectedInstrument != null;
                SymbolExchange = selectedInstrument?.SymbolExchange ?? string.Empty;
                PopulateInstrumentConfigurationFromSelection(selectedInstrument);
                // Fire-and-forget: the method logs its own exceptions, and its updates arrive
                // after it awaits the price lookup.
                _ = PopulateSimulationConfigurationFromSelection(selectedInstrument);
            });

        AddInstrumentCommand = ReactiveCommand.CreateFromTask(AddInstrument, this.WhenAnyValue(x => x.CanAddInstrument));
    }

    private void SetConfigurationDefaults()
    {
        var defaults = new SimulationConfiguration ();
        Volatility = defaults.Volatility;
        Trend = defaults.Trend;
        Throughput = defaults.Throughput;
        StepSize = defaults.StepSize;
        QuoteCurrencyDecimalPlaces = defaults.QuoteCurrencyDecimalPlaces;
        MidPrice = defaults.MidPrice;
        BookDepth = defaults.BookDepth;
        PriceLevelDistance = defaults.PriceLevelDistance;
        TimerIntervalMilliseconds = defaults.TimerIntervalMilliseconds;
        Seed = defaults.Seed;
        MeanTradeSize = defaults.MeanTradeSize;
        FeeProvider = FeeProviderOptions[0];
    }

    private void PopulateInstrumentConfigurationFromSelection(InstrumentViewModel? selectedInstrument)
    {
        var instrument = selectedInstrument?.Instrument;
        // The editor is reset first so fields not copied below do not keep values from an earlier
        // selection. A null selection leaves empty currencies and the fallbacks 0.00005, 5, 1 and
        // 0.01.
        InstrumentEditor.SetDefaults();
        InstrumentEditor.BaseCurrency = instrument?.BaseCurrency ?? string.Empty;
        InstrumentEditor.QuoteCurrency = instrument?.QuoteCurrency ?? string.Empty;
        InstrumentEditor.SettlementCurrency = instrument?.SettlementCurrency ?? string.Empty;
        InstrumentEditor.MinQuantity = instrument?.MinQuantity ?? 0.00005m;
        InstrumentEditor.MaxQuantityLimit = instrument?.MaxQuantityLimit ?? 5m;
        InstrumentEditor.MaxQuantityMarket = instrument?.MaxQuantityMarket ?? 1m;
        InstrumentEditor.PriceStepSize = instrument?.PriceStepSize ?? 0.01m;
    }

    private async Task PopulateSimulationConfigurationFromSelection(InstrumentViewModel? selectedInstrument)
    {
        try
        {
            var instrument = selectedInstrument?.Instrument;
            if (instrument == null)
                return;

            // A null QuantityStepSize keeps the previous StepSize. The quote decimal places are
            // then derived from this quantity step, not from the price step.
            StepSize = instrument.QuantityStepSize ?? StepSize;
            QuoteCurrencyDecimalPlaces = GetDecimalPlaces(StepSize);

            // MidPrice keeps its previous value when no positive price arrives within the timeout.
            var lastPrice = await TryGetLastPriceFromSubscription(instrument);
            if (lastPrice is > 0)
                MidPrice = (double)lastPrice.Value;

            // Example: with step 0.001 and mid 65000, the target of 2000 gives 0.030769, which
            // rounds to 31 steps, so the mean trade size is 0.031.
            MeanTradeSize = GetMeanTradeSizeForTargetNotional(StepSize, (decimal)MidPrice, targetNotional: 2000m);
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e, nameof(PopulateSimulationConfigurationFromSelection));
        }
    }

    private static int GetDecimalPlaces(decimal value)
    {
        // Invariant culture guarantees '.' as the separator. A decimal keeps its scale, so 0.010m
        // gives "0.010" and 3 places, while 1m gives 0.
        var text = value.ToString(CultureInfo.InvariantCulture);
        var decimalPointIndex = text.IndexOf('.');
        return decimalPointIndex < 0 ? 0 : text.Length - decimalPointIndex - 1;
    }

    private static double GetMeanTradeSizeForTargetNotional(decimal stepSize, decimal meanPrice, decimal targetNotional)
    {
        // Falls back to the same 0.03 used as the field initializer.
        if (stepSize <= 0 || meanPrice <= 0 || targetNotional <= 0)
            return 0.03d;

        var rawQuantity = targetNotional / meanPrice;
        // Takes at least one step, so a very high price still yields one step size instead of
        // zero.
        var steps = Math.Max(1m, Math.Round(rawQuantity / stepSize, MidpointRounding.AwayFromZero));
        return (double)(steps * stepSize);
    }

    private async Task<decimal?> TryGetLastPriceFromSubscription(SWInstrumentDTO instrument)
    {
        // Returns null without subscribing when no bob exists for the instrument's exchange and
        // site.
        var bob = await DesktopServices.Subway.GetBob(instrument.ExchangeName, instrument.ExchangeSite, initAndCache: false);
        if (bob == null)
            return null;

        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // price callback.
        var tcs = new TaskCompletionSource<decimal?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Func<SWPriceDTO, Task> callback = price =>
        {
            // TrySetResult lets the first positive price win and ignores later ticks without
            // throwing.
            if (price.LastPrice.HasValue && price.LastPrice.Value > 0)
                tcs.TrySetResult(price.LastPrice.Value);

            return Task.CompletedTask;
        };

        // Guards the unsubscribe so it only runs after a successful subscribe.
        var subscribed = false;
        try
        {
            await bob.SubscribeToSWPrices(SWSubscribeType.Subscribe, instrument.SymbolSW, callback);
            subscribed = true;
            // Returns null if two seconds pass before a positive price arrives.
            var completed = await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(2)));
            return completed == tcs.Task ? await tcs.Task : null;
        }
        finally
        {
            if (subscribed)
            {
                try
                {
                    // The same callback instance is passed, so it matches the subscription above.
                    // Failures are only logged, so the price already obtained is still returned.
                    await bob.SubscribeToSWPrices(SWSubscribeType.Unsubscribe, instrument.SymbolSW, callback);
                }
                catch (Exception e)
                {
                    await GlobalServices.Logger.Error(e, nameof(TryGetLastPriceFromSubscription));
                }
            }
        }
    }

    private async Task AddInstrument()
    {
        try
        {
            // Returns silently when the simulated bob is missing or of another type, or nothing is
            // selected.
            if (await DesktopServices.Subway.GetBob(ExchangeName.Simulated, ExchangeSite.All, initAndCache: false) is not SimExchangeBob simExchangeBob
                || _selectedInstrument == null)
                return;

            // Snapshots the bound fields at click time, including any user edits made after
            // auto-population.
            var configuration = new SimulationConfiguration()
            {
                Symbol = SymbolExchange,
                Volatility = Volatility,
                Trend = Trend,
                Throughput = Throughput,
                FeeProvider = FeeProvider,
                StepSize = StepSize,
                QuoteCurrencyDecimalPlaces = QuoteCurrencyDecimalPlaces,
                MidPrice = MidPrice,
                BookDepth = BookDepth,
                PriceLevelDistance = PriceLevelDistance,
                TimerIntervalMilliseconds = TimerIntervalMilliseconds,
                Seed = Seed,
                MeanTradeSize = MeanTradeSize
            };

            // Uses the editor's current values, which may differ from what the selection
            // populated.
            var instrumentConfiguration = InstrumentEditor.Build();
            await simExchangeBob.AddNewInstrumentToSimExchange(configuration, instrumentConfiguration);
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e, nameof(AddInstrument));
        }
    }

    public void Dispose()
    {
        // Stops the selection subscription first, so no handler runs while the selection view
        // model is being disposed.
        _selectedInstrumentSubscription.Dispose();
        InstrumentSelection.Dispose();
    }
}
