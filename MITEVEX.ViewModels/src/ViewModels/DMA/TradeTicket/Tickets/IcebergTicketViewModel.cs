/*
 * Drives an iceberg algo order ticket. Each time the ticket data changes, it rebuilds the clip
 * helper and the limit-price picker, and it seeds the limit price from the first best bid if none
 * is set. It also tracks per-instrument minimums and reduce-only support, and feeds limit-price
 * and clip validity into IsTicketParametersValid. TryGetTradeAction gathers the account, the
 * instrument and the base params, collects field errors into one message, and runs algo-level
 * validation before building an AlgoTradeAction. SetupFromTradeAction does the reverse, loading
 * the ticket from saved IcebergParams.
 */
using System.Reactive.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System.Collections.ObjectModel;
using System.Reactive.Disposables.Fluent;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers;
using MITEVEX.ViewModels.ViewModels.PriceNVC;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.UIModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;

public partial class IcebergTicketViewModel : AlgoTicketViewModelBase
{
    [ObservableProperty] public partial PricePickerViewModel? LimitPriceViewModel { get; set; }
    [ObservableProperty] public partial bool IsLimitPriceValid { get; set; } = true;

    [ObservableProperty] public partial AlgoNumberOfClipsConversionHelperFomattedValue ClipHelper { get; set; }

    [ObservableProperty] private bool _randomiseClips;

    public IcebergTicketViewModel(TicketDataViewModel ticketData, TicketsPurpose purpose,
        IExecutionAlgoHelper algoHelper)
        : base(ticketData, purpose, algoHelper)
    {
        TicketDescription = algoHelper.GetAlgoDescription(ExecutionAlgoName.Iceberg);

        // Switch keeps only the best-bid stream of the latest TicketData, so a first bid still
        // pending from an earlier ticket is dropped. The old picker is disposed before the null
        // filter, so it is also disposed when TicketData becomes null. The clip count carries over
        // from the old helper to the new one, with a minimum of 2 clips.
        Observable.Switch(this.WhenAnyValue(x => x.TicketData)
            .Do(_ => LimitPriceViewModel?.Dispose())
            .WhereNotNull()
            .Do(x => ClipHelper = new AlgoNumberOfClipsConversionHelperFomattedValue(x)
            {
                NumberOfClips = ClipHelper?.NumberOfClips,
                MinNumberOfClips = 2
            })
            .Do(x => LimitPriceViewModel = new PricePickerViewModel(x.SelectedInstrument?.Instrument))
            .Select(x => x.WhenAnyValue(x => x.BestBid)
                .WhereNotNull()
                .Take(1)))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(SetLimitPriceIfNotSet)
            .DisposeWith(_disposable);

        // Recomputes min order value, min order quantity and reduce-only support on each non-null
        // instrument change.
        this.WhenAnyValue(x => x.TicketData.SelectedInstrument!.Instrument)
            .WhereNotNull()
            .Do(x => MinOrderValue = _executionAlgoHelper.GetMinValueForAlgoInMinValueCurrency(ExecutionAlgoName.Iceberg, x))
            .Do(x => MinOrderQuantity = _executionAlgoHelper.GetMinQuantityForAlgoInDefaultQuantityCurrency(ExecutionAlgoName.Iceberg, x))
            .Subscribe(x => IsReduceOnlySupported = AlgoSupportsReduceOnly(ExecutionAlgoName.Iceberg, x))
            .DisposeWith(_disposable);

        // Any limit price edit clears the invalid flag that TryGetTradeAction may have set, so the
        // error marker goes away once the user changes the price.
        this.WhenAnyValue(x => x.TicketData.LimitPrice)
            .Do(_ => IsLimitPriceValid = true)
            .Subscribe()
            .DisposeWith(_disposable);

        // The ticket parameters count as valid only when both the limit price and the clip
        // parameter are valid.
        this.WhenAnyValue(x => x.IsLimitPriceValid, x => x.ClipHelper.IsParameterValid,
                (x, y) => x && y)
            .Subscribe(x => IsTicketParametersValid = x)
            .DisposeWith(_disposable);
    }

    public ObservableCollection<decimal> QuickFillNumberOfClips { get; } =
        [5m, 25m, 50m, 75m, 100m];

    public string LimitPriceInformation { get; } = "Limit price for your order.";

    public override TradeTicketType TicketType => TradeTicketType.Iceberg;
    public override OrderCreationSource? TicketCreationSource => OrderCreationSource.AlgoTicketIceberg;

    public override bool HasOwnTradeButtons => false;
    public override string TicketDescription { get; }

    public override void SetupFromTradeAction(TradeAction tradeAction)
    {
        // Only an AlgoTradeAction carrying IcebergParams is applied; any other action leaves the
        // ticket unchanged.
        if (tradeAction is not AlgoTradeAction
            {
                Parameters: IcebergParams icebergParams
            }) return;

        TicketData.LimitPrice = icebergParams.LimitPrice;
        ClipHelper.NumberOfClips = icebergParams.NumberOfClips;
        // Any positive SizeVariability turns RandomiseClips on; the exact amount is not kept.
        RandomiseClips = icebergParams.SizeVariability > 0;
    }

    public override async Task<(bool IsValid, TradeAction? TradeAction)> TryGetTradeAction()
    {
        var errorCount = 0;
        var errorMessage = string.Empty;

        // A missing account instrument or account aborts at once, without counting as a field
        // error.
        var accountInstrument = await TryGetAccountInstrument();
        if (accountInstrument is null)
            return (false, null);

        var exch = await TryGetAccount();
        if (exch is null)
            return (false, null);

        var icebergParams = new IcebergParams();
        SetupDefaultAlgoParams(icebergParams, accountInstrument, exch);

        if (!await ValidateOrderSide(icebergParams.OrderSide)) return (false, null);

        // Field checks accumulate: errorCount counts every failure, while errorMessage holds the
        // result of the latest failing check, and both go to SetValidationErrorMessage.
        if (!ValidateQuantity(icebergParams.TotalOrderQuantity))
        {
            errorMessage = UpdateValidationMessage("TotalOrderQuantity");
            errorCount++;
        }

        if (!ClipHelper.NumberOfClips.HasValue)
        {
            ClipHelper.IsParameterValid = false;
            errorMessage = UpdateValidationMessage("NumberOfClips");
            errorCount++;
        }

        // The clip size is computed even when NumberOfClips is missing; the error count still
        // stops the order below.
        icebergParams.IndividualOrderQuantity = ClipHelper.GetClipSizeToTrade();

        var limitPrice = TicketData.LimitPrice;
        // Zero counts as unset, so a limit price of 0 fails just like null.
        if (limitPrice == null || limitPrice == 0)
        {
            IsLimitPriceValid = false;
            errorMessage = UpdateValidationMessage("LimitPrice");
            errorCount++;
        }
        else
        {
            icebergParams.LimitPrice = limitPrice.Value;
        }

        icebergParams.SizeVariability = GetVariability(RandomiseClips);

        if (errorCount > 0)
        {
            SetValidationErrorMessage(errorMessage, errorCount);
            return (false, null);
        }

        // Algo-level validation runs only after every field check has passed.
        if (!await ValidateAlgoParams(ExecutionAlgoName.Iceberg, icebergParams))
            return (false, null);

        return (true, new AlgoTradeAction(ExecutionAlgoName.Iceberg, icebergParams, accountInstrument));
    }

    /// <summary>
    /// Receives the first non-null best bid for each new TicketData, and keeps any limit price that
    /// is already entered or restored.
    /// </summary>
    private void SetLimitPriceIfNotSet(decimal? bestBid)
    {
        if (bestBid is null)
            return;
        if (TicketData.LimitPrice != null)
            return;

        TicketData.LimitPrice = bestBid;
    }

    public override void Dispose()
    {
        // Disposes the picker created in the constructor's pipeline before the base cleanup runs.
        LimitPriceViewModel?.Dispose();
        base.Dispose();
    }
}
