/*
 * Holds a fixed snapshot of an order for a dialog that confirms a price or quantity amendment,
 * alongside the proposed new value. The constructor copies everything from the order and the
 * arguments once, and nothing else here changes them afterwards. The dialog host then calls
 * DoYesWork or DoCancelWork. Each returns its result at once and sends no amendment itself.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.ViewModels.Services;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.ViewModels.ViewModels.DMA.TradeConfirmation;
using MITEVEX.WebService.Models;
using AccountInstrumentDTO = MITEVEX.Models.DTO.Private.AccountInstrumentDTO;

namespace MITEVEX.ViewModels.ViewModels.Orders
{
    public class AmendOrderConfirmationViewModel : ViewModelBase, IDoWorkDialogContent
    {
        readonly List<ExchangeName> _exchangesSupportingAmendment;
        readonly ExchangeInstrumentKind? _instrumentKind;
        public OrderSide OrderSide { get; private set; }
        public BuySell BuySell { get; private set; }
        public string ExchangeNameString { get; private set; }
        public string AccountName { get; private set; }
        public AccountSymbolDisplayValue SymbolDisplay { get; private set; }
        public TimeInForce TimeInForce { get; private set; }
        public bool PostOnly { get; private set; }
        public bool ReduceOnly { get; private set; }
        public decimal Quantity { get; private set; }
        public decimal? QuantityEdit { get; private set; }
        public string QuantityCurrency { get; private set; }
        /// <summary>
        /// Get-only, so it can be assigned only in the constructor.
        /// </summary>
        public bool EditingQuantity { get; }
        public decimal Price { get; private set; }
        public decimal? PriceEdit { get; private set; }
        public string QuoteCurrency { get; private set; }
        public bool EditingPrice { get; private set; }
        public string WarningMessage { get; private set; }

        /// <summary>
        /// The order as it stands, with the new quantity or the new price (whichever is being
        /// edited; the other is null).
        /// </summary>
        public AmendOrderConfirmationViewModel(SWOrderDTO order, decimal price, decimal? quantityEdit, decimal? priceEdit = null)
        {
            OrderSide = order.OrderSide;
            BuySell = order.BuySell;
            ExchangeNameString = order.ExchangeName.ToString();
            AccountName = order.AccountName;
            SymbolDisplay = AccountSymbolDisplayValue.From(order, order.SymbolSW);
            TimeInForce = order.TimeInForce;
            PostOnly = order.PostOnly;
            ReduceOnly = order.ReduceOnly;
            // The current quantity comes from the order, while the current price comes from the
            // price argument, so the caller chooses which price is shown as the existing one.
            Quantity = order.QuantityExchange;
            QuantityEdit = quantityEdit;
            QuantityCurrency = order.QuantityExchangeUnit;
            // Each editing flag depends only on whether its edit argument is null. For example,
            // passing quantityEdit 2.5 and leaving priceEdit out gives EditingQuantity true and
            // EditingPrice false. Nothing stops both flags from being true if the caller passes
            // both values.
            EditingQuantity = quantityEdit is not null;
            Price = price;
            PriceEdit = priceEdit;
            QuoteCurrency = order.QuoteCurrency;
            EditingPrice = priceEdit is not null;
            _instrumentKind = order.ExchangeInstrumentKind;
            // Starts as an empty string rather than null, and no other code here assigns it.
            WarningMessage = string.Empty;
        }

        public string YesText => "Confirm";
        public string CancelText => "Cancel";

        public Task<DialogResult> DoYesWork()
        {
            // Returns an already completed task, so confirming does no work of its own.
            return Task.FromResult(DialogResult.Yes);
        }

        public Task<DialogResult> DoCancelWork()
        {
            return Task.FromResult(DialogResult.Cancel);
        }
    }
}
