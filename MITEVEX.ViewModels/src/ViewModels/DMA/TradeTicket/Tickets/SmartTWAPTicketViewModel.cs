/*
 * Builds the Smart TWAP algo ticket. It holds the user's total time span and deviation, plus
 * optional max slippage, price limit and would-fill price. The constructor sets up reactive
 * subscriptions, registered with _disposable, that keep the aggression label, the validity flags
 * and the price pickers in step with user edits and instrument changes. SetupFromTradeAction fills
 * the fields from an existing SmartTWAP action. TryGetTradeAction checks every field, reports the
 * errors together and returns a new AlgoTradeAction only when all checks pass.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using ReactiveUI.Binding;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.UIModels;
using static MITEVEX.ViewModels.Services.DesktopServices;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers;
using MITEVEX.ViewModels.ViewModels.PriceNVC;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using WebService = MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets
{
    public partial class SmartTWAPTicketViewModel : AlgoTicketViewModelBase
    {
        #region Parameters
        public override TradeTicketType TicketType => TradeTicketType.SmartTWAPTicket;
        public override WebService.Models.OrderCreationSource? TicketCreationSource =>
            WebService.Models.OrderCreationSource.TicketSmartTWAP;

        public override bool HasOwnTradeButtons => false;

        [ObservableProperty]
        public partial TimeSpan TotalTimeSpan { get; set; } = TimeSpan.Zero;

        [ObservableProperty]
        public partial bool IsTotalTimeSpanValid { get; private set; } = true;

        /// <summary>
        /// The default of 0.05 falls in the Neutral band of UpdateAggression (0.04 or more, under
        /// 0.07), so the ticket starts with "(Neutral)".
        /// </summary>
        [ObservableProperty]
        public partial decimal Deviation { get; set; } = 0.05M;

        /// <summary>
        /// Set only by UpdateAggression, always as a label wrapped in parentheses.
        /// </summary>
        [ObservableProperty]
        public partial string Aggression { get; private set; }

        [ObservableProperty]
        public partial OptionalTicketParameter<decimal?> MaxSlippage { get; private set; } =
            new OptionalTicketParameter<decimal?>();

        [ObservableProperty]
        public partial OptionalPriceTicketParameter PriceLimit { get; private set; } =
            new OptionalPriceTicketParameter();

        [ObservableProperty]
        public partial OptionalPriceTicketParameter WouldFillPrice { get; private set; } =
            new OptionalPriceTicketParameter();
        #endregion

        #region Informations
        public override string TicketDescription { get; }
        public string DeviationInformation { get; } =
            "Maximum deviation from market TWAP as percentage of total order volume.";
        #endregion

        public SmartTWAPTicketViewModel(TicketDataViewModel ticketData,
            TicketsPurpose purpose,
            IExecutionAlgoHelper algoHelper)
            : base(ticketData, purpose, algoHelper)
        {
            // The algo description from the helper is followed by a blank line and a prompt to
            // click.
            TicketDescription = algoHelper.GetAlgoDescription(ExecutionAlgoName.SmartTWAP)
                + Environment.NewLine
                + Environment.NewLine
                + "Click for more information.";

            // On every TicketData change, the old pickers are disposed before new ones replace
            // them, and both prices are cleared. The pickers are rebuilt before WhereNotNull, so
            // they are created even when no instrument is selected. The minimum value, the minimum
            // quantity and reduce-only support are refreshed only for a non-null instrument;
            // otherwise they keep their previous values.
            this.WhenAnyValue(x => x.TicketData)
                .Select(x => x.SelectedInstrument?.Instrument)
                .Do(x => PriceLimit.PricePickerViewModel?.Dispose())
                .Do(x => WouldFillPrice.PricePickerViewModel?.Dispose())
                .Do(x => WouldFillPrice.ParameterValue = null)
                .Do(x => PriceLimit.ParameterValue = null)
                .Do(x => PriceLimit.PricePickerViewModel = new PricePickerViewModel(x))
                .Do(x => WouldFillPrice.PricePickerViewModel = new PricePickerViewModel(x))
                .WhereNotNull()
                .Do(x => MinOrderValue = _executionAlgoHelper
                    .GetMinValueForAlgoInMinValueCurrency(ExecutionAlgoName.SmartTWAP, x))
                .Do(x => MinOrderQuantity = _executionAlgoHelper
                    .GetMinQuantityForAlgoInDefaultQuantityCurrency(ExecutionAlgoName.SmartTWAP, x))
                .Do(x => IsReduceOnlySupported = AlgoSupportsReduceOnly(ExecutionAlgoName.SmartTWAP, x))
                .Subscribe()
                .DisposeWith(_disposable);

            // WhenAnyValue emits the current value on subscription, so Aggression is filled from
            // the default deviation right away, not only after the first edit.
            this.WhenAnyValue(x => x.Deviation)
                .Do(UpdateAggression)
                .Subscribe()
                .DisposeWith(_disposable);

            // Any edit to the time span clears the invalid flag that TryGetTradeAction sets, so
            // the error goes away as soon as the user changes the value.
            this.WhenAnyValue(x => x.TotalTimeSpan)
                .Do(_ => IsTotalTimeSpanValid = true)
                .Subscribe()
                .DisposeWith(_disposable);

            // The ticket is valid only when all four flags are true; any single failing parameter
            // makes IsTicketParametersValid false.
            this.WhenAnyValue(x => x.IsTotalTimeSpanValid,
                x => x.MaxSlippage.IsParameterValid,
                x => x.PriceLimit.IsParameterValid,
                x => x.WouldFillPrice.IsParameterValid)
                .Do(x => IsTicketParametersValid =
                    x.Property1
                    && x.Property2
                    && x.Property3
                    && x.Property4)
                .Subscribe()
                .DisposeWith(_disposable);

            // Presets the slippage value from the UI settings without touching UseParameter, so
            // whether it is applied still depends on that toggle.
            MaxSlippage.ParameterValue = UISettingsService.GetUISettingsClone().MaxSlippageForMarketOrders;
        }

        public override void SetupFromTradeAction(TradeAction tradeAction)
        {
            // Actions for other algos, or without SmartTWAPParams, leave the ticket unchanged.
            if (tradeAction is not AlgoTradeAction algoTradeAction ||
                algoTradeAction.Parameters is not SmartTWAPParams smartTWAPParams)
            {
                return;
            }

            // Setting the span also fires the subscription that resets IsTotalTimeSpanValid to
            // true.
            TotalTimeSpan = TimeSpan.FromSeconds(smartTWAPParams.TotalTimeSpanInSeconds);
            Deviation = smartTWAPParams.DeviationPercent;
            // Each optional parameter is switched on only when its stored value is non-null; the
            // value itself is copied either way.
            MaxSlippage.UseParameter = smartTWAPParams.MaxSlippage != null;
            MaxSlippage.ParameterValue = smartTWAPParams.MaxSlippage;
            PriceLimit.UseParameter = smartTWAPParams.LimitPrice != null;
            PriceLimit.ParameterValue = smartTWAPParams.LimitPrice;
            WouldFillPrice.UseParameter = smartTWAPParams.WouldFillPrice != null;
            WouldFillPrice.ParameterValue = smartTWAPParams.WouldFillPrice;
        }

        /// <summary>
        /// An unknown account instrument, an unknown account or an invalid side ends the call at
        /// once. Field errors are counted instead, so several can be reported together.
        /// ValidateAlgoParams runs only after every local check has passed.
        /// </summary>
        public override async Task<(bool IsValid, TradeAction? TradeAction)> TryGetTradeAction()
        {
            int errorCount = 0;
            string errorMessage = string.Empty;

            AccountInstrumentDTO? accountInstrument = await TryGetAccountInstrument();
            if (accountInstrument == null)
            {
                return (false, null);
            }

            ISWExchange? account = await TryGetAccount();
            if (account == null)
            {
                return (false, null);
            }

            SmartTWAPParams algoParameters = new SmartTWAPParams();
            SetupDefaultAlgoParams(algoParameters, accountInstrument, account);

            bool sideIsValid = await ValidateOrderSide(algoParameters.OrderSide);

            if (!sideIsValid)
            {
                return (false, null);
            }

            if (!ValidateQuantity(algoParameters.TotalOrderQuantity))
            {
                // errorMessage holds the text returned by the most recent UpdateValidationMessage
                // call.
                errorMessage = UpdateValidationMessage("TotalOrderQuantity", "");
                errorCount++;
            }

            // The cast drops fractional seconds: 299.9 seconds becomes 299 and fails the
            // 300-second (5 minute) minimum.
            int totalTimeSpanInSeconds = (int)TotalTimeSpan.TotalSeconds;

            if (totalTimeSpanInSeconds < 300)
            {
                IsTotalTimeSpanValid = false;
                errorMessage = UpdateValidationMessage("TotalTimeSpan", "Min 5 minutes.");
                errorCount++;
            }

            // Assigned even when the span is invalid; in that case the error count stops the
            // method before the parameters are used.
            algoParameters.TotalTimeSpanInSeconds = totalTimeSpanInSeconds;
            algoParameters.DeviationPercent = Deviation;

            // An enabled but empty optional parameter counts as an error and marks that parameter
            // invalid. A disabled parameter leaves its algo field unset.
            if (MaxSlippage.UseParameter)
            {
                if (MaxSlippage.ParameterValue == null)
                {
                    MaxSlippage.IsParameterValid = false;
                    errorMessage = UpdateValidationMessage("MaxSlippage", "");
                    errorCount++;
                }
                else
                {
                    algoParameters.MaxSlippage = MaxSlippage.ParameterValue;
                }
            }

            if (PriceLimit.UseParameter)
            {
                if (PriceLimit.ParameterValue == null)
                {
                    PriceLimit.IsParameterValid = false;
                    errorMessage = UpdateValidationMessage("PriceLimit", "");
                    errorCount++;
                }
                else
                {
                    algoParameters.LimitPrice = PriceLimit.ParameterValue;
                }
            }

            if (WouldFillPrice.UseParameter)
            {
                if (WouldFillPrice.ParameterValue == null)
                {
                    WouldFillPrice.IsParameterValid = false;
                    errorMessage = UpdateValidationMessage("WouldFillPrice", "");
                    errorCount++;
                }
                else
                {
                    algoParameters.WouldFillPrice = WouldFillPrice.ParameterValue;
                }
            }

            // For example, a quantity that fails ValidateQuantity plus a 120-second span gives a
            // count of 2 and the message from the time-span check.
            if (errorCount > 0)
            {
                SetValidationErrorMessage(errorMessage, errorCount);
                return (false, null);
            }

            // Checks the assembled parameters through the algo helper for SmartTWAP; a failure
            // returns without an action.
            bool paramsAreValid = await ValidateAlgoParams(ExecutionAlgoName.SmartTWAP, algoParameters);

            if (!paramsAreValid)
            {
                return (false, null);
            }

            AlgoTradeAction tradeAction = new AlgoTradeAction(ExecutionAlgoName.SmartTWAP, algoParameters, accountInstrument);
            return (true, tradeAction);
        }

        /// <summary>
        /// Maps the deviation to a label. A deviation below 0.04 gives "(Aggressive)", 0.04 up to
        /// under 0.07 gives "(Neutral)", and 0.07 or more gives "(Passive)"; for example, 0.07
        /// yields "(Passive)".
        /// </summary>
        private void UpdateAggression(decimal deviation)
        {
            string text;

            if (deviation < 0.04m)
                text = "Aggressive";
            else if (deviation < 0.07m)
                text = "Neutral";
            else
                text = "Passive";

            Aggression = $"({text})";
        }

        public override void Dispose()
        {
            // Both price parameters are disposed before base.Dispose runs.
            PriceLimit?.Dispose();
            WouldFillPrice?.Dispose();

            base.Dispose();
        }
    }
}
