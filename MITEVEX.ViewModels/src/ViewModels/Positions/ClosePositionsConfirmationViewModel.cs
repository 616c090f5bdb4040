/*
 * Builds the read-only summary shown before closing positions, from one list of algo-based close
 * actions and one list of order-based close actions. The constructor merges both lists and derives
 * flags that decide how specific the symbol label can be. With exactly one action, it fills
 * per-position detail (entry price, parameters view model, currencies). Otherwise it builds a
 * grouped text message and a total unrealised PnL. Dispose releases the parameters view model,
 * which is only created in the single-position case.
 */
using System.Collections.Generic;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.UIModels;
using MITEVEX.Utilities;
using static MITEVEX.ViewModels.Services.DesktopServices;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.ViewModels.ViewModels.Algos.Parameters;
using MITEVEX.ViewModels.ViewModels.DMA.TradeConfirmation;
using MITEVEX.ViewModels.ViewModels.Trading;
using MITEVEX.ViewModels.Services;

namespace MITEVEX.ViewModels.ViewModels.Positions;

public class ClosePositionsConfirmationViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Parameterless base constructor; the list-based overload chains to it before computing its
    /// values.
    /// </summary>
    public ClosePositionsConfirmationViewModel()
    {
    }

    public bool IsSingleInstrument { get; private set; }

    public bool IsSingleAccountInstrument { get; private set; }

    public bool IsSinglePosition { get; private set; }

    public OrderSide OrderSide { get; private set; }

    public TradeParametersViewModelBase SinglePositionParameters { get; private set; }

    public string MultiplePositionsMessage { get; private set; }

    public BuySell BuySell { get; private set; }

    public string Title { get; private set; }

    public decimal UpnlInUserCurrency { get; private set; }

    public string UserCurrency { get; private set; }

    public decimal EntryPrice { get; private set; }

    public string QuoteCurrency { get; private set; }

    public AccountSymbolDisplayValue SymbolDisplay { get; private set; }

    public ClosePositionsConfirmationViewModel(List<ClosePositionAlgoTradeAction> closePositionsWithAlgoTradeActions,
        List<ClosePositionPlaceOrderTradeAction> closePositionsWithPlaceOrderTradeAction) : this()
    {
        // Algo actions come first in the merged list, so First() below returns an algo action
        // whenever one exists.
        var tradeActions = closePositionsWithAlgoTradeActions.Concat<TradeAction>(closePositionsWithPlaceOrderTradeAction).ToList();
        var distinctExchanges = tradeActions.Select(x => x.ExchangeName).Distinct().ToList();
        var instrumentNames = tradeActions.Select(x => x.AccountInstrument.SymbolSW).Distinct().ToList();
        // Both an exchange and a symbol must be unique. For example, two positions on the same
        // symbol but on two exchanges give false here. An empty input also gives false, which
        // keeps the First() calls below from running on an empty list.
        IsSingleInstrument = distinctExchanges.Count() == 1 && instrumentNames.Count() == 1;
        var uniqueApiKeys = tradeActions.Select(x => x.ApiKeyDTO.UniqueId).Distinct().ToList();
        // Narrows the single-instrument case to one account, compared by the API key's unique id.
        IsSingleAccountInstrument = IsSingleInstrument && uniqueApiKeys.Count() == 1;
        var distinctBuySells = tradeActions.Select(x => x.BuySell).Distinct().ToList();
        // BuySell is only set when every action shares one side; mixed sides leave it at the enum
        // default.
        if (distinctBuySells.Count() == 1)
        {
            BuySell = distinctBuySells.Single();
        }

        // The label carries the account name only when one account is involved; with several
        // accounts it falls back to the symbol name.
        if (IsSingleAccountInstrument)
        {
            var first = tradeActions.First();
            var ai = first.AccountInstrument;
            SymbolDisplay = AccountSymbolDisplayValue.From(ai, first.ApiKeyDTO.AccountName);
        }
        else if (IsSingleInstrument)
        {
            var ai = tradeActions.First().AccountInstrument;
            SymbolDisplay = AccountSymbolDisplayValue.From(ai, ai.SymbolSW);
        }
        else
        {
            SymbolDisplay = AccountSymbolDisplayValue.Empty;
        }
        
        // Zero actions also counts as not single, so the else branch runs and the title reads
        // "Close 0 Positions".
        IsSinglePosition = tradeActions.Count() == 1;
        if (IsSinglePosition)
        {
            decimal upnl;
            TradeAction item = tradeActions.First();
            if (item is ClosePositionPlaceOrderTradeAction placeOrderTradeAction)
            {
                EntryPrice = placeOrderTradeAction.Position.EntryPriceQuoteCurrency;
                // A missing unrealised PnL is shown as zero rather than left empty.
                upnl = placeOrderTradeAction.Position.UnrealisedPnLUserCurrency ?? 0;
                // The order-based parameters view model receives the quantities of the correctly
                // sized orders alongside the order itself.
                SinglePositionParameters = OrderParametersViewModelBase.Create(placeOrderTradeAction.Order, placeOrderTradeAction.CorrectlySizedOrders.Select(x => x.Quantity), placeOrderTradeAction.SymbolSW, 
                    placeOrderTradeAction.ApiKeyDTO);
            }
            else if (item is ClosePositionAlgoTradeAction closeAlgoTradeAction)
            {
                EntryPrice = closeAlgoTradeAction.Position.EntryPriceQuoteCurrency;
                upnl = closeAlgoTradeAction.Position.UnrealisedPnLUserCurrency ?? 0;
                SinglePositionParameters = AlgoParametersViewModelBase.Create(closeAlgoTradeAction.Parameters);
            }
            else
            {
                throw new NotImplementedException($"Cannot create parameters for {item.GetType()}");
            }

            UpnlInUserCurrency = upnl;

            UserCurrency = DesktopServices.EngineSettingsService.GetUserBaseCurrency();
            QuoteCurrency = item.AccountInstrument.QuoteCurrency;
            Title = $"Close Position";
        }
        else
        {
            var multiplePositionsMessage = "";
            // One line per algo name and then one line per order type. For example, three actions
            // under one algo give "3 Positions will be closed with" plus the algo name, while a
            // single one drops the plural "s".
            foreach (var grouping in closePositionsWithAlgoTradeActions.GroupBy(x => x.AlgoName))
            {
                var count = grouping.Count();
                var pluralisedPosition = count == 1 ? "" : "s";
                multiplePositionsMessage += $"{count} Position{pluralisedPosition} will be closed with {grouping.Key}{Environment.NewLine}";
            }
            foreach (var grouping in closePositionsWithPlaceOrderTradeAction.GroupBy(x => ExchangeUtils.GetOrderTypeFromPlaceOrder(x.Order)))
            {
                var count = grouping.Count();
                var pluralisedPosition = count == 1 ? "" : "s";
                multiplePositionsMessage += $"{count} Position{pluralisedPosition} will be closed @ {grouping.Key}{Environment.NewLine}";
            }

            // LINQ Sum over nullable decimals skips null entries, so positions without a PnL add
            // nothing to the total.
            var upnl = closePositionsWithAlgoTradeActions.Sum(x => x.Position.UnrealisedPnLUserCurrency) +
                closePositionsWithPlaceOrderTradeAction.Sum(x => x.Position.UnrealisedPnLUserCurrency);

            UpnlInUserCurrency = upnl ?? 0;

            UserCurrency = DesktopServices.EngineSettingsService.GetUserBaseCurrency();
            Title = 
                $"Close {closePositionsWithAlgoTradeActions.Count() + closePositionsWithPlaceOrderTradeAction.Count()} Positions";
            MultiplePositionsMessage = multiplePositionsMessage;
        }
    }

    /// <summary>
    /// In the multiple-position case SinglePositionParameters stays null, so the null-conditional
    /// call does nothing.
    /// </summary>
    public void Dispose()
    {
        SinglePositionParameters?.Dispose();
    }
}
