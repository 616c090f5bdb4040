/*
 * A trade-ticket view model for a percentage-of-volume execution algo. It holds a participation
 * rate, a clip interval, clip randomisation, an order type and three optional limits (max
 * slippage, limit price, would-fill price), and turns them into an algo trade action. The
 * constructor wires reactive subscriptions. Instrument changes recompute reduce-only support and
 * the minimum order value and quantity, and rebuild the price pickers. Editing a field clears its
 * invalid flag, and five validity flags combine into IsTicketParametersValid. SetupFromTradeAction
 * loads fields from existing POV parameters, TryGetTradeAction validates and builds the action,
 * and Dispose releases both price parameters before the base.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using MITEVEX.Core.ViewModels;
using MITEVEX.Core.Utilities;
using ConcurrentCollections;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using ReactiveUI.Binding;
using System;
using System.Reactive.Linq;
using System.Reactive.Disposables.Fluent;
using MITEVEX.Models.DTO.Public;
using static MITEVEX.ViewModels.Services.DesktopServices;
using System.Collections.ObjectModel;
using MITEVEX.ViewModels.ViewModels.PriceNVC;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers;
using MITEVEX.Models.UIModels;
using System.Linq;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.WebService.Models;
using MITEVEX.Models.Interfaces.Algos.Execution;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets
{
    public partial class POVTicketViewModel : AlgoTicketViewModelBase
    {
        /// <summary>
        /// Proportion of market volume, not a percent. TryGetTradeAction rejects null, zero or
        /// anything above 0.5, so 0.1 passes and 0.6 fails.
        /// </summary>
        [ObservableProperty]
        public partial decimal? ParticipationRate {get;set;}

        public string ParticipationRateInformaiton { get; } = "Targeted participation percentage rate for the order as a proportion " +
            "of market trade volume. \r\n\r\nDegree of order aggressiveness; the higher this rate, the more aggressive " +
            "the order, with higher potential market impact";

        public override TradeTicketType TicketType => TradeTicketType.POV;

        public override WebService.Models.OrderCreationSource? TicketCreationSource => OrderCreationSource.POV;

        public override bool HasOwnTradeButtons => false;

        public override string TicketDescription { get; }

        /// <summary>
        /// Set false only by TryGetTradeAction and reset to true whenever ParticipationRate
        /// changes, so an error clears as soon as the user edits the value.
        /// </summary>
        [ObservableProperty]
        public partial bool IsParticipationRateValid {get;set;} = true;

        public string IntervalInformation { get; } = "The interval or cadence (in seconds) between individual clips";

        /// <summary>
        /// Seconds between clips. Validation accepts 5 to 60 inclusive, and the value is truncated
        /// to whole seconds when copied, so 12.7 becomes 12.
        /// </summary>
        [ObservableProperty]
        public partial decimal? Candence { get; set; }

        [ObservableProperty]
        public partial bool IsCadenceValid { get; set; } = true;

        /// <summary>
        /// Mapped to TimeVariability through GetVariability when building. When loading, any
        /// TimeVariability above zero turns it on.
        /// </summary>
        [ObservableProperty]
        public partial bool RandomiseClips { get; set; } = false;

        /// <summary>
        /// Its starting value comes from the UI settings at the end of the constructor, even though
        /// UseParameter decides whether it is sent.
        /// </summary>
        [ObservableProperty]
        public partial OptionalTicketParameter<decimal?> MaxSlippage { get; private set; } = new OptionalTicketParameter<decimal?>();

        /// <summary>
        /// Its PricePickerViewModel is disposed and recreated whenever TicketData changes, because
        /// pickers are tied to one instrument.
        /// </summary>
        [ObservableProperty]
        public partial OptionalPriceTicketParameter PriceLimit { get; private set; } = new OptionalPriceTicketParameter();

        [ObservableProperty]
        public partial OptionalPriceTicketParameter WouldFillPrice { get; private set; } = new OptionalPriceTicketParameter();

        /// <summary>
        /// Filled once in the constructor with every POVOrderTypes value, in enum declaration
        /// order.
        /// </summary>
        public ObservableCollection<POVOrderTypes> OrderTypes { get; } = new ObservableCollection<POVOrderTypes>();

        [ObservableProperty]
        public partial POVOrderTypes SelectedOrderType { get; set; }

        public POVTicketViewModel(TicketDataViewModel ticketData,
            TicketsPurpose purpose, IExecutionAlgoHelper algoHelper) : base(ticketData, purpose, algoHelper)
        {
            TicketDescription = algoHelper.GetAlgoDescription(ExecutionAlgoName.POV);
            foreach (var orderType in Enum.GetValues(typeof(POVOrderTypes)))
            {
                OrderTypes.Add((POVOrderTypes)orderType);
            }
            // A null instrument is filtered out, so IsReduceOnlySupported keeps its previous value
            // until a real instrument arrives.
            this.WhenAnyValue(x => x.TicketData.SelectedInstrument.Instrument)
            .WhereNotNull()
            .Subscribe(x =>
            {
                IsReduceOnlySupported = AlgoSupportsReduceOnly(ExecutionAlgoName.POV, x);
            })
            .DisposeWith(_disposable);

            // The steps run in sequence on each TicketData value: old pickers are disposed before
            // being replaced, values are cleared, and new pickers are built even for a null
            // instrument. Only after WhereNotNull are the POV minimum value and quantity
            // recomputed.
            this.WhenAnyValue(x => x.TicketData).Select(x=>x.SelectedInstrument?.Instrument)
                .Do(x =>
                {
                    //reset the price picker view models when the instrument changes since they are instrument specific
                    PriceLimit.PricePickerViewModel?.Dispose();
                })
                .Do(x =>
                {
                    WouldFillPrice.PricePickerViewModel?.Dispose();
                })
                .Do(x =>
                {
                    WouldFillPrice.ParameterValue = null;
                })
                .Do(x =>
                {
                    PriceLimit.ParameterValue = null;
                })
                .Do(x =>
                {
                    PriceLimit.PricePickerViewModel = new PricePickerViewModel(x);
                })
                .Do(x =>
                {
                    WouldFillPrice.PricePickerViewModel = new PricePickerViewModel(x);
                })
                .WhereNotNull()
                .Subscribe(x =>
                {
                    MinOrderValue = _executionAlgoHelper.GetMinValueForAlgoInMinValueCurrency(ExecutionAlgoName.POV, x);
                    MinOrderQuantity = _executionAlgoHelper.GetMinQuantityForAlgoInDefaultQuantityCurrency(ExecutionAlgoName.POV, x);
                })
            .DisposeWith(_disposable);

            // Any cadence change, including the initial value, marks cadence valid again until the
            // next TryGetTradeAction call.
            this.WhenAnyValue(x=>x.Candence).Do(_ => IsCadenceValid = true).Subscribe();
            this.WhenAnyValue(x => x.ParticipationRate).Do(_ => IsParticipationRateValid = true).Subscribe().DisposeWith(_disposable);

            //TicketParameters validation logic
            this.WhenAnyValue(x => x.IsParticipationRateValid, x => x.IsCadenceValid, x => x.MaxSlippage.IsParameterValid, x => x.PriceLimit.IsParameterValid, x => x.WouldFillPrice.IsParameterValid)
                .Do(x => IsTicketParametersValid = x.Property1 && x.Property2 && x.Property3 && x.Property4 && x.Property5)
                .Subscribe()
                .DisposeWith(_disposable);
            // Set after the validity subscriptions exist, so the combined flag already reflects
            // the parameter's state.
            MaxSlippage.ParameterValue = UISettingsService.GetUISettingsClone().MaxSlippageForMarketOrders;
        }
        /// <summary>
        /// Non-algo actions and non-POV parameters are ignored. Each optional limit is switched on
        /// exactly when its value is non-null; for example, a null LimitPrice leaves PriceLimit off
        /// and empty.
        /// </summary>
        public override void SetupFromTradeAction(TradeAction tradeAction)
        {
            if (tradeAction is not AlgoTradeAction algoTradeAction || algoTradeAction.Parameters is not POVParams povParams) return;
            ParticipationRate = povParams.ParticipationRate;
            Candence = povParams.IntervalInSeconds;
            SelectedOrderType = povParams.OrderType;
            RandomiseClips = povParams.TimeVariability > 0;
            MaxSlippage.UseParameter = povParams.MaxSlippage != null;
            MaxSlippage.ParameterValue = povParams.MaxSlippage;

            PriceLimit.UseParameter = povParams.LimitPrice != null;
            PriceLimit.ParameterValue = povParams.LimitPrice;

            WouldFillPrice.UseParameter = povParams.WouldFillPrice != null;
            WouldFillPrice.ParameterValue = povParams.WouldFillPrice;
        }
        /// <summary>
        /// Account lookups and the order-side check abort at once, but field checks are collected.
        /// Every failing field is flagged and counted, while errorMessage keeps only the text
        /// returned by the last failing check. Nothing is built unless the count is zero and the
        /// base algo validation also passes.
        /// </summary>
        public override async Task<(bool IsValid, TradeAction? TradeAction)> TryGetTradeAction()
        {
            int errorCount = 0;
            var errorMessage = "";
            // Returns without setting a validation message here when the account instrument or
            // account cannot be found.
            AccountInstrumentDTO? accountInstrument = await TryGetAccountInstrument();
            if (accountInstrument == null) return (false, null);
            ISWExchange? account = await TryGetAccount();
            if (account == null) return (false, null);

            //Get generic parameters
            POVParams povParams = new();
            // Fills the shared fields (side, quantity and others) that the checks below read, so
            // it must run before ValidateOrderSide and ValidateQuantity.
            SetupDefaultAlgoParams(povParams, accountInstrument, account);

            if (!await ValidateOrderSide(povParams.OrderSide)) return (false, null);
            if (!ValidateQuantity(povParams.TotalOrderQuantity))
            {
                errorMessage = UpdateValidationMessage(nameof(povParams.TotalOrderQuantity), string.Empty);
                errorCount++;
            }

            //Target participation percentage rate for the order as a proportion of market trade volume.
            //Degree of order aggressiveness; the higher this rate, the more aggresive the order, with higher potential market impact
            if (ParticipationRate == null || ParticipationRate == 0 || ParticipationRate > (decimal)0.5)
            {
                // Setting the flag also drops IsTicketParametersValid through the combined
                // subscription.
                IsParticipationRateValid = false;
                errorMessage = UpdateValidationMessage(nameof(ParticipationRate), string.Empty);
                errorCount++;
            }
            else
            {
                povParams.ParticipationRate = ParticipationRate.Value;
            }

            // For example, 4 or 61 fails and 5 or 60 passes.
            if (Candence == null || Candence < 5 || Candence > 60)
            {
                IsCadenceValid = false;
                errorMessage = UpdateValidationMessage(nameof(Candence), string.Empty);
                errorCount++;
            }
            else
            {
                povParams.IntervalInSeconds = (int)Candence.Value;
            }

            povParams.OrderType = SelectedOrderType;
            // The order type and variability have no validation and are copied as they are.
            povParams.TimeVariability = GetVariability(RandomiseClips);

             // An optional limit is checked only when enabled; enabled but empty counts as an
             // error, while disabled leaves the parameter unset on povParams.
             if (MaxSlippage.UseParameter)
             {
                 if (MaxSlippage.ParameterValue == null)
                 {
                     MaxSlippage.IsParameterValid = false;
                     errorMessage = UpdateValidationMessage(nameof(MaxSlippage), string.Empty);
                     errorCount++;
                 }
                 else
                 {
                     povParams.MaxSlippage = MaxSlippage.ParameterValue;
                 }
             }

             if (PriceLimit.UseParameter)
             {
                 if (PriceLimit.ParameterValue == null)
                 {
                     PriceLimit.IsParameterValid = false;
                     errorMessage = UpdateValidationMessage(nameof(PriceLimit), string.Empty);
                     errorCount++;
                 }
                 else
                 {
                     povParams.LimitPrice = PriceLimit.ParameterValue;
                 }
             }

             if (WouldFillPrice.UseParameter)
             {
                 if (WouldFillPrice.ParameterValue == null)
                 {
                     WouldFillPrice.IsParameterValid = false;
                     errorMessage = UpdateValidationMessage(nameof(WouldFillPrice), string.Empty);
                     errorCount++;
                 }
                 else
                 {
                     povParams.WouldFillPrice = WouldFillPrice.ParameterValue;
                 }
             }

            // All collected errors are reported together with their count before returning.
            if (errorCount > 0)
            {
                SetValidationErrorMessage(errorMessage, errorCount);
                return (false, null);
            }
            // Runs only after local checks pass and can still reject the parameters.
            if (!await ValidateAlgoParams(ExecutionAlgoName.POV, povParams))
            {
                return (false, null);
            }
            return (true, new AlgoTradeAction(ExecutionAlgoName.POV, povParams, accountInstrument));
        }
        /// <summary>
        /// The price parameters are released before the base so their pickers go away along with
        /// this ticket.
        /// </summary>
        public override void Dispose()
        {
            PriceLimit?.Dispose();
            WouldFillPrice?.Dispose();
            base.Dispose();
        }
    }
}
