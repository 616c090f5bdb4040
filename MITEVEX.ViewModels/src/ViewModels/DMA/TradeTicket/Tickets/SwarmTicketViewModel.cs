/*
 * Drives a trade ticket for the swarm execution algo, turning a total quantity, a clip count, a
 * placement rate and a randomise flag into swarm parameters. The constructor sets up reactive
 * links. A new clip helper is built whenever the ticket data changes, instrument changes refresh
 * the minimum value, the minimum quantity and reduce-only support, and the clip helper's validity
 * becomes the ticket's validity. SetupFromTradeAction loads these fields from an existing swarm
 * action, and TryGetTradeAction validates them and builds a new one.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.UIModels;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;

public partial class SwarmTicketViewModel : AlgoTicketViewModelBase {
    [ObservableProperty]
    public partial AlgoNumberOfClipsConversionHelperFomattedValue ClipHelper { get; private set; }
    [ObservableProperty]
    private int clipsPerSecond = 5;
    [ObservableProperty]
    private bool randomiseClips;

    public override TradeTicketType TicketType => TradeTicketType.Swarm;
    public override OrderCreationSource? TicketCreationSource => OrderCreationSource.Swarm;
    public override string TicketDescription { get; }
    public override bool HasOwnTradeButtons => false;

    public ObservableCollection<decimal> QuickFillNumberOfClips { get; } = new() { 5, 25, 50, 75, 100 };
    public string PlacementSpeedInformation { get; } = "Number of orders that the algo will place per second";

    public SwarmTicketViewModel(TicketDataViewModel ticketData,
        TicketsPurpose purpose,
        IExecutionAlgoHelper algoHelper)
        : base(ticketData, purpose, algoHelper) {
        TicketDescription = algoHelper.GetAlgoDescription(ExecutionAlgoName.Swarm);

        // Each emission replaces the helper but copies NumberOfClips from the previous one, so the
        // user's clip count survives a change of ticket data. On the first emission ClipHelper is
        // still null, so the count starts as null. Allowed counts run from 2 to 100.
        this.WhenAnyValue(x => x.TicketData)
            .Do(_ => ClipHelper = new AlgoNumberOfClipsConversionHelperFomattedValue(TicketData) {
                NumberOfClips = this.ClipHelper?.NumberOfClips,
                MaxNumberOfClips = 100,
                MinNumberOfClips = 2,
            })
            .Subscribe()
            .DisposeWith(_disposable);

        this.WhenAnyValue(x => x.TicketData.SelectedInstrument.Instrument)
            .WhereNotNull()
            .Do(x => {
                MinOrderValue = _executionAlgoHelper.GetMinValueForAlgoInMinValueCurrency(ExecutionAlgoName.Swarm, x);
                MinOrderQuantity = _executionAlgoHelper.GetMinQuantityForAlgoInDefaultQuantityCurrency(ExecutionAlgoName.Swarm, x);
            })
            .Do(x => IsReduceOnlySupported = AlgoSupportsReduceOnly(ExecutionAlgoName.Swarm, x))
            .Subscribe()
            .DisposeWith(_disposable);

        // ClipHelper is replaced when ticket data changes, and this chained observation then
        // follows the new helper's IsParameterValid.
        this.WhenAnyValue(x => x.ClipHelper.IsParameterValid)
            .Do(x => IsTicketParametersValid = x)
            .Subscribe()
            .DisposeWith(_disposable);
    }

    public override void SetupFromTradeAction(TradeAction tradeAction) {
        // Any action that is not an algo action carrying SwarmParams is ignored, leaving the
        // current ticket values as they are.
        if (tradeAction is not AlgoTradeAction {
            Parameters: SwarmParams swarmParams
        }) {
            return;
        }

        ClipsPerSecond = swarmParams.OrdersPerSecond;
        ClipHelper.NumberOfClips = swarmParams.NumberOfClips;
        // Only whether variability was positive is kept. The actual amount is recomputed by
        // GetVariability when the next action is built.
        RandomiseClips = swarmParams.SizeVariability > 0;
    }

    public override async Task<(bool IsValid, TradeAction? TradeAction)> TryGetTradeAction() {
        var errorCount = 0;
        var errorMessage = string.Empty;

        // Failed account-instrument or account lookups stop at once without adding to the error
        // count.
        var accountInstrument = await TryGetAccountInstrument();
        if (accountInstrument == null) {
            return (false, null);
        }

        var swarmAccount = await TryGetAccount();
        if (swarmAccount == null) {
            return (false, null);
        }

        var algoParams = new SwarmParams();
        SetupDefaultAlgoParams(algoParams, accountInstrument, swarmAccount);

        if (!await ValidateOrderSide(algoParams.OrderSide)) {
            return (false, null);
        }

        // Quantity and clip-count errors are counted together, so one message reports both.
        // errorMessage holds only the text returned by the last UpdateValidationMessage call.
        if (!ValidateQuantity(algoParams.TotalOrderQuantity)) {
            errorMessage = UpdateValidationMessage(nameof(algoParams.TotalOrderQuantity), "");
            errorCount++;
        }

        if (ClipHelper.NumberOfClips == null || ClipHelper.NumberOfClips.Value == 0) {
            // Clearing IsParameterValid also sets IsTicketParametersValid to false through the
            // subscription made in the constructor.
            ClipHelper.IsParameterValid = false;
            errorMessage = UpdateValidationMessage(nameof(ClipHelper.NumberOfClips), "");
            errorCount++;
        }

        // The parameters are filled in even when errors were counted above, but they are then
        // discarded by the error check below.
        var clipSize = ClipHelper.GetClipSizeToTrade();

        algoParams.IndividualOrderQuantity = clipSize;
        algoParams.OrdersPerSecond = ClipsPerSecond;
        algoParams.SizeVariability = GetVariability(RandomiseClips);

        if (errorCount > 0) {
            SetValidationErrorMessage(errorMessage, errorCount);
            return (false, null);
        }

        // This algo-level validation runs only after every local check has passed.
        var isParamsValid = await ValidateAlgoParams(ExecutionAlgoName.Swarm, algoParams);

        if (!isParamsValid) {
            return (false, null);
        }

        return (true, new AlgoTradeAction(ExecutionAlgoName.Swarm, algoParams, accountInstrument));
    }
}
