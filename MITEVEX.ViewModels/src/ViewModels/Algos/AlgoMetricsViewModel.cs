/*
 * Exposes the metrics of one algo execution as bindable properties for the view, whether the algo
 * is running live or was loaded from cache. The constructor builds the chart and parameter view
 * models and wires a notes pipeline that updates a remaining-characters label and saves edits
 * through the manager. It then refreshes once and, for live algos only, polls every 1.5 seconds.
 * Each refresh reads the feedback, info and params from the algo and computes display strings on
 * the calling thread. The helpers then post the property writes to RxApp.MainThreadScheduler.
 * Dispose stops polling and disposes the main chart and parameters view model.
 */
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.ViewModels.ViewModels.Algos.Charting;
using static MITEVEX.ViewModels.Services.DesktopServices;
using MITEVEX.ViewModels.ViewModels.Algos.Parameters;
using MITEVEX.ViewModels.ViewModels.Algos.ProgressInfo;
using MITEVEX.Utilities.Algos;
using MITEVEX.Utilities.Buffers;
using System;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.Utilities;

namespace MITEVEX.ViewModels.ViewModels.Algos;

public partial class AlgoMetricsViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Assigned only for algos not loaded from cache, so it stays null for cached ones and Dispose
    /// uses a null-conditional call.
    /// </summary>
    private readonly IDisposable? _timerDisposable;
    private readonly ISessionAlgo _algo;
    /// <summary>
    /// Snapshot of the params taken at construction; UpdateMetrics re-reads params from the algo on
    /// every tick instead of using this field.
    /// </summary>
    private readonly ExecutionAlgoParameters _algoParams;

    [ObservableProperty] public partial AlgoParametersViewModelBase? Parameters { get; private set; }
    [ObservableProperty] public partial AlgoProgressInfoViewModelBase? Feedback { get; private set; }

    public AlgoMainChartViewModel AlgoMainChart { get; }
    public AlgoTwapChartViewModel? AlgoTwapChart { get; }

    public bool HasTWAP => AlgoTwapChart != null;

    [ObservableProperty] private int _ordersPlaced;
    [ObservableProperty] private int _ordersFailed;
    [ObservableProperty] private int? _ordersOpen;
    [ObservableProperty] private int? _ordersFilled;
    [ObservableProperty] private int? _ordersCancelled;
    [ObservableProperty] private int? _ordersSuccessful;
    [ObservableProperty] private int? _ordersUnknown;

    [ObservableProperty] private string? _runningTimeCreated;
    [ObservableProperty] private string? _runningTimeStarted;
    [ObservableProperty] private string? _runningTimeFinished;
    [ObservableProperty] private string? _runningTimeDuration;

    [ObservableProperty] private string? _slippageArrivalPrice;
    [ObservableProperty] private string? _slippageSweepPrice;
    [ObservableProperty] private string? _slippageMarketVwap;
    [ObservableProperty] private string? _slippageMarketTwap;

    [ObservableProperty] public partial decimal? SlippageArrivalDecimal { get; private set; }
    [ObservableProperty] public partial decimal? SlippageSweepDecimal { get; private set; }
    [ObservableProperty] public partial decimal? SlippageMarketVwapDecimal { get; private set; }
    [ObservableProperty] public partial decimal? SlippageMarketTwapDecimal { get; private set; }

    [ObservableProperty] private string? _exchangeFeeAmount;
    [ObservableProperty] private string? _exchangeFeeBasisPoints;
    [ObservableProperty] private string? _exchangeFeeMakerPercentage;
    [ObservableProperty] private string? _participationRate;
    [ObservableProperty] public partial bool CanEditNotes { get; private set; }
    [ObservableProperty] public partial string NotesRemainingCharacters { get; private set; } = "Characters Remaining: (350)";
    [ObservableProperty] public partial string? Notes { get; set; } = "";

    public AlgoMetricsViewModel(
        IExecutionAlgoManager algoManager,
        ISessionAlgo algo,
        IBufferManager bufferManager)
    {
        _algo = algo;
        AlgoMainChart = new AlgoMainChartViewModel(_algo, bufferManager);
        _algoParams = algo.GetParamsBase();

        // Two throttles run in sequence: after 50 ms of quiet the label is updated on the UI
        // thread, and after a further 500 ms of quiet the text is saved. For example, 20
        // characters gives "Remaining Characters 330", while empty text resets the label to its
        // starting value. Skip(1) drops the first value that survives both throttles. The initial
        // emission and the assignment made later in this constructor normally collapse into that
        // value, so loading notes does not trigger a save.
        this.WhenAnyValue(x => x.Notes)
            .Throttle(TimeSpan.FromMilliseconds(50))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Do(x => NotesRemainingCharacters = x!.Length == 0 ? "Characters Remaining: (350)" : $"Remaining Characters {350 - x.Length}")
            .Throttle(TimeSpan.FromMilliseconds(500))
            .Skip(1)
            .Select(async x => await algoManager.SaveAlgoWithNotesChanges(_algo.GetAlgoInfo().AlgoGuid, x!))
            .Subscribe();

        try
        {
            // Create the typed parameters VM immediately from the algo’s original params
            Parameters = AlgoParametersViewModelBase.Create(_algoParams);
        }
        catch (Exception e)
        {
            // On failure Parameters stays null and construction continues; Dispose tolerates the
            // null.
            Utilities.GlobalServices.Logger.LogErrorMessageOnce(e.Message);
        }

        // Only SmartTWAP algos get the TWAP chart, and HasTWAP reports whether it exists.
        if (_algoParams is SmartTWAPParams)
        {
            AlgoTwapChart = new AlgoTwapChartViewModel(_algo);
        }

        // Notes are editable only for live algos; UpdateMetrics re-evaluates this on each tick.
        CanEditNotes = !_algo.WasLoadedFromCache();
        Notes = _algoParams.Notes ?? "";

        // The first refresh runs on the constructing thread, so the view has values before the
        // first timer tick 1.5 seconds later.
        UpdateMetrics();

        if (!algo.WasLoadedFromCache())
        {
            // Observable.Interval ticks on a background scheduler, which is why every update
            // helper marshals its property writes to the main thread.
            _timerDisposable = Observable.Interval(TimeSpan.FromMilliseconds(1500))
                .Do(_ => UpdateMetrics())
                .Subscribe();
        }
    }

    private void UpdateMetrics()
    {
        // Any exception is logged and the rest of that tick is skipped; the next timer tick tries
        // again.
        try
        {
            var algoFeedback = _algo.GetFeedbackBase();
            var algoInfo = _algo.GetAlgoInfo();
            var parameters = _algo.GetParamsBase();
            CanEditNotes = !_algo.WasLoadedFromCache();

            // Each helper schedules its own UI update, so the groups of properties change in
            // separate dispatches rather than all at once.
            SetFeedbackProperties(algoFeedback);
            UpdateRunningTimes(algoInfo);
            UpdateSlippageMetrics(algoFeedback, parameters);
            UpdateExchangeFees(algoFeedback);
            UpdateParticipation(algoFeedback);
        }
        catch (Exception e)
        {
            Utilities.GlobalServices.Logger.Error_UI(e);
        }
    }

    private void SetFeedbackProperties(ExecutionAlgoFeedbackDTO algoFeedback)
    {
        var feedback = AlgoProgressInfoViewModelBase.Create(algoFeedback, _algo.GetAccountInstrumentAtCreation());
        var isFromCache = _algo.WasLoadedFromCache();

        var ordersPlaced = algoFeedback.TotalNumberOfOrdersPlaced;
        var ordersFailed = algoFeedback.NumberOfFailedOrders;
        int? ordersOpen = null, ordersFilled = null, ordersCancelled = null;
        // Cached algos take successful and unknown counts from the stored feedback and leave open,
        // filled and cancelled null. Live algos do the reverse, counting from their current
        // orders.
        var ordersSuccessful = isFromCache ? (int?)algoFeedback.NumberOfSuccessfulOrders : null;
        var ordersUnknown = isFromCache ? (int?)algoFeedback.NumberOfUnknownOrders : null;

        if (!isFromCache)
        {
            var orders = _algo.GetOrders();
            // Partially filled orders count as open, not filled.
            ordersOpen = orders.Where(o => o.OrderState == OrderState.Open || o.OrderState == OrderState.PartiallyFilled).Count();
            ordersFilled = orders.Where(o => o.OrderState == OrderState.Filled).Count();
            ordersCancelled = orders.Where(o => o.OrderState == OrderState.Cancelled).Count();
        }

        // The counts are computed first and only the assignments are posted, so the UI thread
        // applies one consistent snapshot.
        RxApp.MainThreadScheduler.Schedule(() =>
        {
            OrdersPlaced = ordersPlaced;
            OrdersFailed = ordersFailed;
            OrdersOpen = ordersOpen;
            OrdersFilled = ordersFilled;
            OrdersCancelled = ordersCancelled;
            OrdersSuccessful = ordersSuccessful;
            OrdersUnknown = ordersUnknown;
            Feedback = feedback;
        });
    }

    private void UpdateRunningTimes(AlgoInfoDTO algoInfo)
    {
        var runningTimeCreated = AlgoUIHelper.GetTimeString(algoInfo.CreatedUTC);
        var runningTimeStarted = AlgoUIHelper.GetTimeString(algoInfo.StartedUTC);
        var runningTimeFinished = AlgoUIHelper.GetTimeString(algoInfo.EndedUTC);

        TimeSpan span = TimeSpan.Zero;
        // Duration is computed only for live algos that have started. A cached algo, or one not
        // yet started, keeps a zero span and shows "-".
        if (algoInfo.StartedUTC != null && !_algo.WasLoadedFromCache())
        {
            // With start 10:00 and end 10:03 the span is 3 minutes; if still running at 10:05 it
            // is measured against the current UTC time, giving 5 minutes.
            span = algoInfo.EndedUTC != null ? (algoInfo.EndedUTC.Value - algoInfo.StartedUTC.Value) : DateTime.UtcNow - algoInfo.StartedUTC.Value;
        }
        var runningTimeDuration = span.Ticks == 0 ? "-" : MITEVEX.Core.Utilities.TimeUtils.GetTimeStringFromSpan(span);

        RxApp.MainThreadScheduler.Schedule(() =>
        {
            RunningTimeCreated = runningTimeCreated;
            RunningTimeStarted = runningTimeStarted;
            RunningTimeFinished = runningTimeFinished;
            RunningTimeDuration = runningTimeDuration;
        });
    }

    private void UpdateSlippageMetrics(ExecutionAlgoFeedbackDTO algoFeedback, ExecutionAlgoParameters parameters)
    {
        // Each slippage compares the average execution price with a different benchmark price,
        // with BuySell passed so the helper can apply the trade side.
        var slippageArrivalDecimal = AlgoUIHelper.CalculateSlippageInBasisPoints(algoFeedback.AverageExecutionPrice, algoFeedback.ArrivalPrice, parameters.BuySell);
        var slippageSweepDecimal = AlgoUIHelper.CalculateSlippageInBasisPoints(algoFeedback.AverageExecutionPrice, algoFeedback.SweepPriceAtAlgoStart, parameters.BuySell);
        var slippageMarketVwapDecimal = AlgoUIHelper.CalculateSlippageInBasisPoints(algoFeedback.AverageExecutionPrice, algoFeedback.MarketVWAP, parameters.BuySell);
        var slippageMarketTwapDecimal = AlgoUIHelper.CalculateSlippageInBasisPoints(algoFeedback.AverageExecutionPrice, algoFeedback.MarketTWAP, parameters.BuySell);

        // Formatting reads the decimals computed just above, so those calculations must come first.
        var slippageArrivalPrice = AlgoUIHelper.FormatSlippage(slippageArrivalDecimal);
        var slippageSweepPrice = AlgoUIHelper.FormatSlippage(slippageSweepDecimal);
        var slippageMarketVwap = AlgoUIHelper.FormatSlippage(slippageMarketVwapDecimal);
        var slippageMarketTwap = AlgoUIHelper.FormatSlippage(slippageMarketTwapDecimal);

        RxApp.MainThreadScheduler.Schedule(() =>
        {
            SlippageArrivalDecimal = slippageArrivalDecimal;
            SlippageSweepDecimal = slippageSweepDecimal;
            SlippageMarketVwapDecimal = slippageMarketVwapDecimal;
            SlippageMarketTwapDecimal = slippageMarketTwapDecimal;
            SlippageArrivalPrice = slippageArrivalPrice;
            SlippageSweepPrice = slippageSweepPrice;
            SlippageMarketVwap = slippageMarketVwap;
            SlippageMarketTwap = slippageMarketTwap;
        });
    }

    private void UpdateExchangeFees(ExecutionAlgoFeedbackDTO algoFeedback)
    {
        string feesAmount = "-";
        if (algoFeedback.ExchangeFeesPaidInUserCurrency != null)
        {
            // The fee currency label falls back to the user's current base currency when the
            // currency stored at creation is null, empty or whitespace.
            var from = string.IsNullOrWhiteSpace(algoFeedback.UserCurrencyAtTimeOfCreation)
                       ? EngineSettingsService.GetUserBaseCurrency()
                       : algoFeedback.UserCurrencyAtTimeOfCreation;
            feesAmount = MITEVEX.Core.Utilities.NumberUtils.ToNiceNumber(MITEVEX.Core.Utilities.NumberUtils.RoundDecimalForDisplay(algoFeedback.ExchangeFeesPaidInUserCurrency.Value)) + " " + from;
        }

        string feesBasis = "-";
        if (algoFeedback.ExchangeFeesPaidInBasisPoints != null)
        {
            // N2 gives two decimals with group separators, so 1.5 becomes "1.50 bps".
            feesBasis = $"{algoFeedback.ExchangeFeesPaidInBasisPoints.Value:N2}" + " bps";
        }

        // The P2 format multiplies by 100, so 0.425 displays as 42.50 with a percent sign placed
        // according to the current culture.
        string makerPercentage = algoFeedback.MakerPercentage == null ? "-" : algoFeedback.MakerPercentage.Value.ToString("P2");

        RxApp.MainThreadScheduler.Schedule(() =>
        {
            ExchangeFeeAmount = feesAmount;
            ExchangeFeeBasisPoints = feesBasis;
            ExchangeFeeMakerPercentage = makerPercentage;
        });
    }

    private void UpdateParticipation(ExecutionAlgoFeedbackDTO algoFeedback)
    {
        // The absolute value is taken, so a rate of -0.12 displays the same as 0.12.
        var pov = Math.Abs(algoFeedback.RealisedParticipationRate);

        RxApp.MainThreadScheduler.Schedule(() =>
        {
            ParticipationRate = AlgoUIHelper.RoundPercentageForDisplay(pov);
        });
    }

    /// <summary>
    /// Stops the polling timer before disposing the chart and parameters, so no later tick touches
    /// them through UpdateMetrics.
    /// </summary>
    public void Dispose()
    {
        _timerDisposable?.Dispose();
        AlgoMainChart.Dispose();
        Parameters?.Dispose();
    }
}
