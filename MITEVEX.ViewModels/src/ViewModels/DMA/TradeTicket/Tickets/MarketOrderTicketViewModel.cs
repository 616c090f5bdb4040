/*
 * Builds a market-order ticket that sends either a plain market order or, when max slippage is
 * switched on, an IOC limit order capped at a slippage percentage. The constructor sets up
 * reactive pipelines: instrument changes refresh the min limits, and together with the slippage
 * toggle they refresh the max limits and reduce-only support. Slippage validity drives ticket
 * validity, and the order side drives the button text. TryGetTradeAction checks the account,
 * instrument, slippage and quantity, then fills in the order and has TicketData split it into
 * correctly sized orders. SetupFromTradeAction restores the slippage setting from an existing
 * action.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.UIModels;
using MITEVEX.Utilities;
using static MITEVEX.ViewModels.Services.DesktopServices;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers;
using MITEVEX.WebService.Models;
using System.Reactive.Linq;
using System.Reactive.Disposables.Fluent;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets
{
    public partial class MarketOrderTicketViewModel : OrderTicketViewModelBase
    {
        /// <summary>
        /// Holds the on/off toggle, the percentage and its validity flag; the constructor's last
        /// step fills in its starting value.
        /// </summary>
        [ObservableProperty] public partial OptionalTicketParameter<decimal?> MaxSlippage { get; private set; } = new();

        public override TradeTicketType TicketType => TradeTicketType.MarketOrderTicket;
        public override string TicketDescription => "Place a market order";
        public override OrderCreationSource? TicketCreationSource => null;
        public override bool HasOwnTradeButtons => false;

        public string MaxSlippageInformation { get; } =
            """
            When enabled, an IOC Limit Order is placed at Max Slippage % 
            away from the respective best bid or offer

            Exchanges might reject orders if the Limit Price is beyond 
            allowed Orderbook levels.

            Users must set a Max Slippage % that keeps the Limit Price 
            within acceptable trading ranges to avoid order rejections.
            """;


        public MarketOrderTicketViewModel(TicketDataViewModel ticketData, TicketsPurpose purpose)
            : base(ticketData, purpose)
        {
            // The ticket is disabled only when it serves desk trading alert rules.
            IsTicketEnabledForPurpose = purpose != TicketsPurpose.DeskTradingAlertRule;

            // WhereNotNull skips a cleared selection, so the limits keep their last values. Min
            // limits do not depend on order type, so only instrument changes update them.
            this.WhenAnyValue(x => x.TicketData.SelectedInstrument.Instrument)
                .WhereNotNull()
                .Do(x =>
                {
                    MinOrderValue = x.MinValue;
                    MinOrderQuantity = x.MinQuantity;
                })
                .CombineLatest(this.WhenAnyValue(x => x.MaxSlippage.UseParameter))
                .Do(x => UpdateMaxQuantityAndValue(x.Item1, x.Item2))
                .Do(x =>
                {
                    UpdateReduceOnlySupported(x.Item1, x.Item2);
                })
                .Subscribe()
                .DisposeWith(_disposable);

            // Ticket validity here follows the slippage flag alone; quantity is only checked when
            // TryGetTradeAction runs.
            this.WhenAnyValue(x => x.MaxSlippage.IsParameterValid)
                .Do(x =>
                {
                    IsTicketParametersValid = x;
                })
                .Subscribe()
                .DisposeWith(_disposable);

            _orderSideObservable
                 .Select(x => $"Place {x.SeparateOnCapitalLetters()} Order @ Market")
                 .BindTo(this, x => x.TradeText)
                 .DisposeWith(_disposable);

            // The default comes from a cloned copy of the UI settings.
            MaxSlippage.ParameterValue = UISettingsService.GetUISettingsClone().MaxSlippageForMarketOrders;
        }

        public override void SetupFromTradeAction(TradeAction tradeAction)
        {
            if (tradeAction is not PlaceOrderTradeAction placeOrderTradeAction)
                return;
            // Any other order type leaves the ticket unchanged.
            if (placeOrderTradeAction.Order is not SWPlaceMarketOrder and not SWPlaceMaxPercentSlippageIOCLimitOrder)
                return;

            // A plain market order stops here, so MaxSlippage keeps its current state.
            if (placeOrderTradeAction.Order is not SWPlaceMaxPercentSlippageIOCLimitOrder orderTradeAction)
                return;

            MaxSlippage.UseParameter = true;
            MaxSlippage.ParameterValue = orderTradeAction.MaxSlippageInPercent;
        }
        public async override Task<(bool IsValid, TradeAction? TradeAction)> TryGetTradeAction()
        {
            // Errors are counted, but only the latest message is kept and passed on with the
            // count.
            int errorCount = 0;
            string errorMessage = string.Empty;
            var accountInstrument = await TryGetAccountInstrument();
            if (accountInstrument == null)
                return (false, null);

            var account = await TryGetAccount();
            if (account == null)
                return (false, null);

            SWPlaceOrder placeOrder;
            if (MaxSlippage.UseParameter)
            {
                // A null or exactly zero percentage is flagged. The order is still built, using 0,
                // so the quantity check also runs and both errors are reported together.
                if (MaxSlippage.ParameterValue is not decimal || MaxSlippage.ParameterValue == 0)
                {
                    MaxSlippage.IsParameterValid = false;
                    errorMessage = UpdateValidationMessage(nameof(MaxSlippage), "");
                    errorCount++;
                }

                placeOrder = new SWPlaceMaxPercentSlippageIOCLimitOrder
                {
                    MaxSlippageInPercent = MaxSlippage.ParameterValue ?? 0,
                };

            }
            else
            {
                placeOrder = new SWPlaceMarketOrder();
            }

            // The quantity is checked against the min/max values that the constructor's
            // subscription keeps up to date.
            var quantity = GetQuantityToTrade(TicketData.SelectedBuySell);
            if (!ValidateQuantity(quantity))
            {
                errorMessage = UpdateValidationMessage(nameof(SWPlaceOrder.Quantity), "");
                errorCount++;
            }

            // This returns before side validation, so side problems are looked at only once the
            // fields pass.
            if (errorCount > 0)
            {
                SetValidationErrorMessage(errorMessage, errorCount);
                return (false, null);
            }

            placeOrder.Quantity = quantity;

            var side = TicketData.GetOrderSide(TicketData.SelectedBuySell);
            // This async check can reject the order without adding to errorCount.
            if (!await ValidateOrderSide(side))
                return (false, null);

            placeOrder.OrderSide = side;
            placeOrder.SymbolSW = accountInstrument.SymbolSW;
            // ReduceOnly is set only outside hedge mode; in hedge mode the order keeps its
            // default.
            if (accountInstrument.PositionMode != PositionMode.HedgeMode)
                placeOrder.ReduceOnly = TicketData.IsReduceOnly;
            if (accountInstrument.MarginModeRequired)
                placeOrder.MarginMode = accountInstrument.MarginMode;

            // Sizing may split the single order into several, which are sent along with the
            // original.
            var correctlySizedOrders = await TicketData.GetCorrectlySizedOrders(placeOrder);
            return (true, new PlaceOrderTradeActionWithCorrectlySizedOrders(
                account.SWExchangeInfo.KeyDTO,
                accountInstrument,
                placeOrder,
                correctlySizedOrders));

        }

        private void UpdateMaxQuantityAndValue(SWInstrumentDTO instrument, bool isMaxSlippageOrder)
        {
            // Limits come from Limit/IOC or Market/GoodTillCancel rules, matching the order type
            // TryGetTradeAction will build.
            if (isMaxSlippageOrder)
            {
                MaxOrderQuantity = InstrumentHelper.GetMaxQuantityWithSafetyMarginBasedOnOrderTypeInDefaultQuantityCurrency(
                    instrument, OrderType.Limit, TimeInForce.IOC);
                MaxOrderValue = InstrumentHelper.GetMaxValueWithSafetyMarginBasedOnOrderTypeInMaxValueCurrency(
                    instrument, OrderType.Limit, TimeInForce.IOC);
            }
            else
            {
                MaxOrderQuantity = InstrumentHelper.GetMaxQuantityWithSafetyMarginBasedOnOrderTypeInDefaultQuantityCurrency(
                    instrument, OrderType.Market, TimeInForce.GoodTillCancel);
                MaxOrderValue = InstrumentHelper.GetMaxValueWithSafetyMarginBasedOnOrderTypeInMaxValueCurrency(
                    instrument, OrderType.Market, TimeInForce.GoodTillCancel);
            }
        }

        private void UpdateReduceOnlySupported(SWInstrumentDTO instrument, bool isMaxSlippageOrder)
        {

            // An account instrument in hedge mode reports reduce-only as supported for either
            // order type, before the type-specific checks below.
            if (instrument is AccountInstrumentDTO account && account.HedgeMode)
            {
                IsReduceOnlySupported = true;
                return;
            }

            if (isMaxSlippageOrder)
            {
                // The slippage order is IOC, so IOC must be among the instrument's reduce-only
                // time-in-force values.
                IsReduceOnlySupported = instrument.ReduceOnlyTIFSupported.Contains(TimeInForce.IOC);
            }
            else
            {
                IsReduceOnlySupported = instrument.ReduceOnlyMarketSupported;
            }
        }
    }
}
