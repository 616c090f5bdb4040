/*
 * Provides the shared base for algorithmic trade tickets. It decides whether the ticket can be
 * used on the selected instrument's exchange, fills the common fields of a set of algo parameters
 * from the ticket data, and validates those parameters before an algo starts. The constructor sets
 * up two reactive bindings that keep the exchange permission and the trade button text current,
 * and both are disposed together with the ticket's shared disposable. A derived ticket can call
 * SetupDefaultAlgoParams to fill the shared fields and then ValidateAlgoParams. That method shows
 * any feedback in a modal overlay and returns whether the start may go ahead.
 */
using System;
using System.Linq;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using ReactiveUI;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.UIModels;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.WebService.Models;


namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;

public abstract class AlgoTicketViewModelBase : TicketViewModelBase
{
    /// <summary>
    /// Helper used both for the per-algo reduce-only support check and for fetching validation
    /// feedback on a set of parameters.
    /// </summary>
    protected readonly IExecutionAlgoHelper _executionAlgoHelper;
    /// <summary>
    /// Help texts for the ticket's inputs are exposed as get-only properties so views can bind to
    /// them; each is set once at construction and never changes.
    /// </summary>
    public string TimeSpanInformation { get; } = "Total time for which the algorithm will run";
    public string ReduceOnlyInformation { get; } = "Whether or not the algorithm should place reduce-only orders for derivative positions.";
    public string WouldFillPriceInformation { get; } = "If enabled, the price at which the total remaining quantity can be completed immediately. \r\n\r\nWhen a Would Fill opportunity occurs, the algo trades aggressively whenever liquidity is available at the Would Fill price.";
    public string PriceLimitInformation { get; } = "For BUY order algo, orders will not be generated ABOVE this limit. \r\n\r\nFor SELL order algo, orders will not be generated BELOW this limit.";
    public string MaxSlippageInformation { get; } = "The maximum penetration into orderbook for any given order. \r\n\r\nNote that some exchanges have their own maximum slippage tolerance. Using a large value may cause order entries to fail";
    public string RandomiseInfomartion { get; } = "Individual Clip Sizes will be randomized to reduce original order’s market visibility";
    public string MinClipSizeInformation { get; } = "The algo will place orders of random size between the min and max clip sizes while adhering to exchange's min and max quantities.\r\n\r\nMin Order Size will be rounded up at creation if it doesn't adhere to the step interval of the exchange.";
    public string MaxClipSizeInformation { get; } = "The algo will place orders of random size between the min and max clip sizes while adhering to the exchange's min and max quantities.\r\n\r\nMax Order Size will be rounded up at creation if it doesn't adhere to the step interval of the exchange.";
    public string NumberOfClipsInformation { get; } = "Number of orders to break the original order into";
    public string IndividualOrderQuantityInformation { get; } = "Individual clip size determined by user inputs";
    public string OrderTypeInformation { get; } = "\"Taker\" is equivalent to individual clips being entered as market orders, executing immediately. \r\n\r\n\"Maker\" attempts to save on fees and is equivalent to individual clips being entered as limit orders.\r\nWith a lower probability of being filled and thus higher probability of the order’s average execution price deviating from market's TWAP";
    public string UseMultipleClipsInformation { get; } = "Enable multiple order placements, adhering to min and max size range for individual clips";

    protected AlgoTicketViewModelBase(TicketDataViewModel ticketData, TicketsPurpose purpose, IExecutionAlgoHelper algoHelper) : base(ticketData, purpose)
    {
        _executionAlgoHelper = algoHelper;
        // The ticket is always enabled for its purpose here; whether the user may trade on the
        // current exchange is tracked separately in IsTicketEnabledForUserOnExchange.
        IsTicketEnabledForPurpose =  true;
        
        // Re-evaluated on every change of the selected instrument's exchange. The ticket is
        // enabled for the user only if that exchange is in the permissioned list for this ticket's
        // algo, found by mapping TicketType through GetAlgoNameFromTicket.
        this.WhenAnyValue(x => x.TicketData.SelectedInstrument.ExchangeName)
            .Select(x => DesktopServices.Credentials.GetPermissionedExchangesForAlgo(GetAlgoNameFromTicket(TicketType)).Contains(x))
            .BindTo(this, x => x.IsTicketEnabledForUserOnExchange).DisposeWith(_disposable);
        
        
        // Rebuilt each time the order side emits. The side and the ticket type name are each split
        // at capital letters and joined into the start button text.
        _orderSideObservable.Select(x => "Start " + StringUtils.SeparateOnCapitalLetters(x) + " with " + StringUtils.SeparateOnCapitalLetters(TicketType)).BindTo(this, x => x.TradeText).DisposeWith(_disposable);
    }

    /// <summary>
    /// Fills only the fields common to every algo; the caller sets the algo-specific ones. The
    /// buy/sell selection is read once so that the quantity and OrderSide come from the same side.
    /// </summary>
    protected void SetupDefaultAlgoParams(ExecutionAlgoParameters algoParams, AccountInstrumentDTO accountInstrument, ISWExchange account)
    {
        var side = TicketData.SelectedBuySell;
        
        algoParams.ApiKeyDTO = account.SWExchangeInfo.KeyDTO;
        algoParams.TotalOrderQuantity = GetQuantityToTrade(side);
        algoParams.OrderSide = TicketData.GetOrderSide(side);
        algoParams.SymbolSW = accountInstrument.SymbolSW;
        // Reduce-only is requested only when the user ticked it and the account is not in Hedge
        // position mode; in Hedge mode it is always false.
        algoParams.ReduceOnly = (accountInstrument.PositionMode != PositionMode.Hedge && TicketData.IsReduceOnly);
        // A missing minimum value becomes 0.
        algoParams.MinValueInDefaultQuantityCurrency = TicketData.MinValueInDefaultQuantityCurrency.GetValueOrDefault();
    }
    
    /// <summary>
    /// Hedge-mode accounts return true without asking the helper; any other instrument is decided
    /// by the helper for the given algo.
    /// </summary>
    protected bool AlgoSupportsReduceOnly(ExecutionAlgoName algoName, SWInstrumentDTO instrument)
    {
        if(instrument is AccountInstrumentDTO account && account.HedgeMode)
            return true;
        
        return _executionAlgoHelper.ReduceOnlySupportedForAlgo(algoName, instrument);
    }
    
    /// <summary>
    /// Randomised clips get a fixed variability of 0.1; null means no randomisation.
    /// </summary>
    protected decimal? GetVariability(bool randomise)
    {
        return randomise
            ? 0.1m
            : null;
    }
    
    /// <summary>
    /// Checks feedback in severity order: errors, requirements, fatal warnings, then
    /// considered-wrong warnings. The first three kinds always return false, even when no overlay
    /// service is found to show them. Considered-wrong warnings block only if the user does not
    /// choose Continue; with no overlay service they pass silently and the method returns true.
    /// </summary>
    protected async Task<bool> ValidateAlgoParams(ExecutionAlgoName algoName, ExecutionAlgoParameters parameters)
    {
        var feedback = await _executionAlgoHelper.GetValdidationFeedBack(algoName, parameters, OrderCreationSource.DesktopDMAAlgo);
        
        //Errors 
        var errors = feedback.Where(x => x.ValidationFeedbackType == ValidationFeedbackType.Error).ToList();
        if (errors.Count > 0)
        {
            var overlayService = GetService<IOverlayDialogService>(OverlayScope.Modal);
            if (overlayService != null)
                await overlayService.ShowMessage("Not Supported", errors.First().Message);
            return false;
        }
        
        //Requirements
        var requirements = feedback.Where(f => f.ValidationFeedbackType == ValidationFeedbackType.Requirement).ToList();
        if (requirements.Count > 0)
        {
            var overlayService = GetService<IOverlayDialogService>(OverlayScope.Modal);
            if (overlayService != null)
                await overlayService.ShowMessage("System Requirement", requirements.First().Message);
            return false;
        }
        
        //Warnings
        var fatalWarnings = feedback.Where(f => f.ValidationFeedbackType == ValidationFeedbackType.FatalWarning).ToList();
        if (fatalWarnings.Count > 0)
        {
            var overlayService = GetService<IOverlayDialogService>(OverlayScope.Modal);
            if (overlayService != null)
            {
                var countWarnings = fatalWarnings.Count;
                var isWarning = countWarnings == 1;
                // Example: two fatal warnings produce "There were 2 errors: " followed by each
                // message, each separated by a blank line.
                var msg = $"There {(isWarning ? "was" : "were")} {countWarnings}{(isWarning ? " error: " : " errors: ")}" + Environment.NewLine + Environment.NewLine;

                foreach (var feed in fatalWarnings)
                    msg += feed.Message + Environment.NewLine + Environment.NewLine;
                
                await overlayService.ShowMessage(null, msg);
            }
            return false;
        }
        
        //Warnings
        var warnings = feedback.Where(f => f.ValidationFeedbackType == ValidationFeedbackType.ConsideredWrong).ToList();
        // Feedback on SleepSettings is dropped, so it never triggers the continue prompt.
        warnings = warnings.Where(item => item.PropertyName != "SleepSettings").ToList();
        if (warnings.Count > 0)
        {
            var overlayService = GetService<IOverlayDialogService>(OverlayScope.Modal);
            if (overlayService != null)
            {
                var countWarnings = warnings.Count;
                var isWarning = countWarnings == 1;
                var msg = $"There {(isWarning ? "was" : "were")} {countWarnings}{(isWarning ? " warning: " : " warnings: ")}" + Environment.NewLine + Environment.NewLine;

                foreach (var feed in warnings)
                    msg += feed.Message + Environment.NewLine + Environment.NewLine;

                msg += "Would you like to continue?";
                var result = await overlayService.ShowMessage(null, msg, "Continue", null, "Cancel");
                // Any result other than Continue, including Cancel, aborts the start.
                if (result != DialogResult.CONTINUE)
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Maps a ticket type to the algo name used for the permission lookup. DMATiltAlgo maps to
    /// VWAP0 while DMAVVWAP maps to VWAP, and any unlisted type gives Undefined.
    /// </summary>
    private ExecutionAlgoName GetAlgoNameFromTicket(TradeTicketType ticketType)
    {
        return ticketType switch
        {
            TradeTicketType.DMASmartLadder => ExecutionAlgoName.SmartLadder,
            TradeTicketType.DMASmartStrike => ExecutionAlgoName.SmartStrike,
            TradeTicketType.DMAScale => ExecutionAlgoName.Scale,
            TradeTicketType.DMAScaledStrike => ExecutionAlgoName.ScaleStrike,
            TradeTicketType.DMATwap => ExecutionAlgoName.TWAP,
            TradeTicketType.DMASmartClip => ExecutionAlgoName.SmartClip,
            TradeTicketType.DMAManyVice => ExecutionAlgoName.ManyVice,
            TradeTicketType.DMATiltAlgo => ExecutionAlgoName.VWAP0, 
            TradeTicketType.DMAVVWAP => ExecutionAlgoName.VWAP,
            TradeTicketType.DMACustom => ExecutionAlgoName.Custom,
            _ => ExecutionAlgoName.Undefined
        };
    }
}
