/*
 * Summarises the orders about to be cancelled for a confirmation dialog. Each summary field is
 * filled only when every order agrees on it, and otherwise keeps its default. When the orders
 * share one instrument and one API key, the symbol display is rebuilt from the account instrument
 * held by the exchange found through DesktopServices.Subway. A single order gets a limit-order
 * parameters view model. Any other count gets a message with the count instead.
 */
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DMA.TradeConfirmation;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.WebService.Models;
using System.Collections.Generic;
using System.Linq;
using AccountInstrumentDTO = MITEVEX.Models.DTO.Private.AccountInstrumentDTO;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.ViewModels.ViewModels.Orders
{
    public class CancelOrdersConfirmationViewModel : ViewModelBase
    {
        public ExchangeName Exchange { get; private set; } = ExchangeName.None;
        public AccountSymbolDisplayValue SymbolDisplay { get; private set; } = AccountSymbolDisplayValue.Empty;
        public bool IsSingleInstrument { get; private set; }
        public bool IsSingleOrder { get; private set; }
        public OrderSide OrderSide { get; private set; }
        public ViewModelBase SingleOrderParameters { get; private set; }
        public string MultipleOrdersMessage { get; private set; }
        public BuySell BuySell { get; private set; }

        public CancelOrdersConfirmationViewModel(List<SWOrderDTO> orders)
        {
            // Exchange stays ExchangeName.None unless all orders share one exchange. For example,
            // orders on two exchanges give two distinct values, so nothing is assigned.
            List<ExchangeName> exchanges = orders.Select(x => x.ExchangeName).Distinct().ToList();
            if (exchanges.Count == 1)
            {
                Exchange = exchanges.Single();
            }
            var symbols = orders.Select(x => x.SymbolSW).Distinct().ToList();
            // The same SymbolSW on two exchanges counts as two instruments, so both counts must be
            // one.
            IsSingleInstrument = exchanges.Count() == 1 && symbols.Count() == 1;
            if (IsSingleInstrument)
            {
                SymbolDisplay = AccountSymbolDisplayValue.From(orders.First(), orders.First().SymbolSW);
            }

            List<BuySell> buySells = orders.Select(x => x.BuySell).Distinct().ToList();
            if (buySells.Count() == 1)
            {
                BuySell = buySells.Single();
            }

            List<string> apIKeys = orders.Select(x => x.ApiKeyUniqueId).Distinct().ToList();
            // If the exchange lookup or the account instrument lookup fails, the display built
            // from the first order is kept.
            if (IsSingleInstrument && apIKeys.Count() == 1 && DesktopServices.Subway.TryGetSWExchange(apIKeys.Single(), out ISWExchange exc) && exc != null)
            {
                if (exc.TryGetAccountInstrument(SymbolDisplay.SymbolSW, out AccountInstrumentDTO accountInstrument))
                {
                    SymbolDisplay = AccountSymbolDisplayValue.From(accountInstrument, SymbolDisplay.SymbolSW);
                }
            }

            var count = orders.Count();
            IsSingleOrder = count == 1;
            if (IsSingleOrder)
            {
                var order = orders.First();
                // With exactly one order, apIKeys has exactly one entry, so Single succeeds. If
                // the lookup fails, SingleOrderParameters stays null.
                if (DesktopServices.Subway.TryGetSWExchange(apIKeys.Single(), out ISWExchange exch) && exch != null)
                {
                    SingleOrderParameters = new LimitOrderParametersViewModel(order, order.SymbolSW, exch.SWExchangeInfo.KeyDTO);
                }
            }
            else
            {
                // For example, three orders give "3 Orders will be cancelled". An empty list also
                // reaches this branch and gives "0 Orders will be cancelled".
                MultipleOrdersMessage = $"{count} Orders will be cancelled";
            }
        }
    }
}
