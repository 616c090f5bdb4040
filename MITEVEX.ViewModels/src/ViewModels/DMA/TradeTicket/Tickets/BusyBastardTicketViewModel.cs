/*
 * Backs a trade ticket for an execution algo: the user edits a total time span, a deviation, a
 * number of orders per interval and a cap on active orders, and the view model turns them into an
 * AlgoTradeAction. Reactive subscriptions set up in the constructor keep the aggression label in
 * step with the deviation. They also reset each field's invalid flag as soon as its value changes
 * and fold the three flags into IsTicketParametersValid. TryGetTradeAction resolves the instrument
 * and account, fills default parameters, then checks each field, marking flags and counting
 * errors. SetupFromTradeAction goes the other way, loading the fields from an existing action's
 * parameters.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.UIModels;
using MITEVEX.WebService.Models;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;

public partial class BusyBastardTicketViewModel : AlgoTicketViewModelBase
{
    [ObservableProperty]
    public partial TimeSpan TotalTimeSpan { get; set; } = TimeSpan.Zero;

    [ObservableProperty]
    public partial bool IsTotalTimeSpanValid { get; private set; } = true;

    [ObservableProperty]
    public partial decimal Deviation { get; set; } = 0.05M;

    public ObservableCollection<decimal> QuickFillNumberOfOrders { get; } = new ObservableCollection<decimal>([1M, 2, 3, 4, 5]);

    /// <summary>
    /// Derived from Deviation by the constructor's binding; the private setter is reached through
    /// the static helper at the end of the class.
    /// </summary>
    [ObservableProperty]
    public partial string Aggression { get; private set; }

    [ObservableProperty]
    public partial int? NmmberOfOrdersPerInterval { get; set; }

    [ObservableProperty]
    public partial bool IsNmmberOfOrdersPerIntervalValid { get; private set; } = true;

    [ObservableProperty]
    public partial int? MaxNumberOfActiveOrders { get; set; }

    [ObservableProperty]
    public partial bool IsMaxNumberOfActiveOrdersValid { get; private set; } = true;

    public override TradeTicketType TicketType => TradeTicketType.TheBusyBastard;

    public override OrderCreationSource? TicketCreationSource => OrderCreationSource.AlgosBusyBastard;

    public override bool HasOwnTradeButtons => false;

    public override string TicketDescription { get; }

    public string DeviationInformation { get; } = $"Degree of variation around linear trade model. 0.1 = 10%\"";
    public string NmmberOfOrdersPerIntervalInformation { get; } = $"Number of orders per timer interval";

    public string MaxNumberOfActiveOrdersInformation { get; } = $"Max Number of Active Orders";


    public BusyBastardTicketViewModel(TicketDataViewModel ticketData, TicketsPurpose purpose, IExecutionAlgoHelper algoHelper)
        : base(ticketData, purpose, algoHelper)
    {
        // WhenAnyValue emits the current value when subscribed, so with the default Deviation of
        // 0.05 Aggression already reads "(Neutral)" after construction.
        this.WhenAnyValue(x => x.Deviation)
        .Select(GetAggression)
        .BindTo(this, x => x.Aggression)
        .DisposeWith(_disposable);

        this.WhenAnyValue(x => x.TotalTimeSpan)
        .Do(_ => IsTotalTimeSpanValid = true)
        .Subscribe()
        .DisposeWith(_disposable);

        this.WhenAnyValue(x => x.MaxNumberOfActiveOrders)
            .Do(_ => IsMaxNumberOfActiveOrdersValid = true)
            .Subscribe()
            .DisposeWith(_disposable);

        this.WhenAnyValue(x => x.NmmberOfOrdersPerInterval)
            .Do(_ => IsNmmberOfOrdersPerIntervalValid = true)
            .Subscribe()
            .DisposeWith(_disposable);

        // Any one false flag makes the whole ticket invalid; the combination re-runs whenever any
        // of the three flags changes.
        this.WhenAnyValue(x => x.IsTotalTimeSpanValid, x => x.IsNmmberOfOrdersPerIntervalValid, x => x.IsMaxNumberOfActiveOrdersValid)
            .Do(x => IsTicketParametersValid = x.Property1 && x.Property2 && x.Property3)
            .Subscribe()
            .DisposeWith(_disposable);
    }

    private string GetAggression(decimal deviation)
    {
        // The comparisons are strict: 0.03 gives "Aggressive", 0.04 and 0.05 give "Neutral", and
        // 0.07 or more gives "Passive".
        var aggression = deviation < 0.04M ? "Aggressive" : deviation < 0.07M ? "Neutral" : "Passive";
        return $"({aggression})";
    }

    public override void SetupFromTradeAction(TradeAction tradeAction)
    {
        // Actions of another kind, or whose parameters are not TheBusyBastardParams, leave every
        // field unchanged.
        if (tradeAction is not AlgoTradeAction algoAction)
            return;

        if (algoAction.Parameters is not TheBusyBastardParams algoParams)
            return;

        TotalTimeSpan = TimeSpan.FromSeconds(algoParams.TotalTimeSpanInSeconds);

        Deviation = algoParams.DeviationPercent;
        NmmberOfOrdersPerInterval = algoParams.NumOrders;
        MaxNumberOfActiveOrders = algoParams.MaxNumActiveOrders;
    }

    public override async Task<(bool IsValid, TradeAction? TradeAction)> TryGetTradeAction()
    {
        int errorCount = 0;
        string strError = string.Empty;

        var instrument = await TryGetAccountInstrument();

        if (instrument == null)
            return (false, null);

        var swExchange = await TryGetAccount();

        if (swExchange == null)
            return (false, null);

        var busyBastardParams = new TheBusyBastardParams();
        // Must run before the side and quantity checks, which read OrderSide and
        // TotalOrderQuantity from these parameters.
        SetupDefaultAlgoParams(busyBastardParams, instrument, swExchange);

        if (await ValidateOrderSide(busyBastardParams.OrderSide) is false)
            return (false, null);

        if (ValidateQuantity(busyBastardParams.TotalOrderQuantity) == false)
        {
            // The error is counted, but checking goes on, so the flags for the later fields are
            // still set in the same pass.
            strError = UpdateValidationMessage(nameof(busyBastardParams.TotalOrderQuantity), string.Empty); ++errorCount;
        }

        // The cast drops fractional seconds, so 299.9 seconds becomes 299 and fails the 300-second
        // (5-minute) minimum; on failure the parameter keeps its default.
        int timSpanInSeconds = (int)TotalTimeSpan.TotalSeconds;
        if (timSpanInSeconds < 300)
        {
            IsTotalTimeSpanValid = false;
            strError = UpdateValidationMessage(nameof(TotalTimeSpan), $"Min 5 minutes."); ++errorCount;
        }
        else
        {
            busyBastardParams.TotalTimeSpanInSeconds = timSpanInSeconds;
        }

        busyBastardParams.DeviationPercent = this.Deviation;

        // Both an empty entry and a value of zero or less count as invalid.
        if (NmmberOfOrdersPerInterval == null || NmmberOfOrdersPerInterval.Value <= 0)
        {
            IsNmmberOfOrdersPerIntervalValid = false;
            strError = UpdateValidationMessage(nameof(NmmberOfOrdersPerInterval), string.Empty); ++errorCount;
        }
        else
        {
            busyBastardParams.NumOrders = NmmberOfOrdersPerInterval.Value;
        }

        if (MaxNumberOfActiveOrders == null || MaxNumberOfActiveOrders.Value <= 0)
        {
            IsMaxNumberOfActiveOrdersValid = false;
            strError = UpdateValidationMessage(nameof(MaxNumberOfActiveOrders), string.Empty); ++errorCount;
        }
        else
        {
            busyBastardParams.MaxNumActiveOrders = MaxNumberOfActiveOrders.Value;
        }

        // Any field error stops here, before ValidateAlgoParams is called, and
        // SetValidationErrorMessage receives the error count together with the message held in
        // strError.
        if (errorCount > 0)
        {
            SetValidationErrorMessage(strError, errorCount);
            return (false, null);
        }

        // The same ExecutionAlgoName.None is passed both to validation and to the AlgoTradeAction
        // built below.
        if (await ValidateAlgoParams(ExecutionAlgoName.None, busyBastardParams) is false)
            return (false, null);

        var algoAction = new AlgoTradeAction(ExecutionAlgoName.None, busyBastardParams, instrument);

        return (true, algoAction);
    }
}

public partial class BusyBastardTicketViewModel
{
    /// <summary>
    /// Lets the generated BindTo code set a property whose setter is private.
    /// </summary>
    internal static void __SWBindingSet_Aggression(BusyBastardTicketViewModel host, string value)
    {
        // Writes through the private setter, so the normal property-changed notification for
        // Aggression still fires.
        host.Aggression = value;
    }
}
