/*
 * Backs a dialog that moves margin into or out of one open position. The constructor finds the
 * position's account and instrument, seeds leverage, margin mode, hedge mode and increment from
 * the instrument, then registers callbacks that forward position and instrument notifications into
 * two subjects. Each subject is grouped into 100 ms windows, keeps the latest matching item and
 * updates the bound properties on the main thread. The user picks a direction and an amount, typed
 * or taken from a percentage of the allowed maximum, and DoYesWork sends it as a signed transfer.
 * Dispose must be called to unregister the callbacks and complete both subjects.
 */
using System.Reactive.Subjects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.Services;
using System.Reactive.Linq;
using DynamicData;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.Positions
{
    public partial class AdjustPositionMarginViewModel : ViewModelBase, IDoWorkDialogContent
    {
        private readonly ISWExchange? _account;
        private readonly string _postionID;
        [ObservableProperty] public partial decimal? Leverage { get; private set; }
        [ObservableProperty] public partial MarginMode Margin { get; private set; }
        [ObservableProperty] public partial bool IsHedgeMode { get; private set; }
        [ObservableProperty] public partial decimal? CurrentMargin { get; private set; }
        [ObservableProperty] public partial string? SettlementCurrency { get; private set; }
        [ObservableProperty] public partial decimal? MaxMarginIncrease { get; private set; }
        [ObservableProperty] public partial decimal? MaxMarginDecrease { get; private set; }
        [ObservableProperty] public partial decimal? LiquidationPrice { get; private set; }
        [ObservableProperty] public partial string? QuoteCurrency { get; private set; }
        [ObservableProperty] public partial bool IsLongPosition { get; private set; }
        [ObservableProperty] public partial bool IsIncreaseMarginSelected { get; set; } = true;
        [ObservableProperty] public partial decimal? MarginAdjustmentAmount { get; set; }
        [ObservableProperty] public partial decimal IncrementSize { get; set; }

        private Subject<SWPositionNotification> _positionNotificationsSubject = new();
        private Subject<AccountInstrumentsNotification> _accountInstrumentNotificationsSubject = new();
        public ExchangeName Exchange { get; }
        public string SymbolExchange { get; }

        public AdjustPositionMarginViewModel(SWPositionDTO position)
        {
            // Construction fails with ArgumentException when the account or the instrument cannot
            // be resolved, so callers must handle that before showing the dialog.
            if (!DesktopServices.Subway.TryGetSWExchange(position.ApiKeyUniqueId, out var account) || account is null)
            {
                throw new ArgumentException("Could not find account for the given position.");
            }
            if (!account.TryGetAccountInstrument(position.SymbolSW, out var instrument) || instrument is null)
            {
                throw new ArgumentException("Could not find instrument for the given position.");
            }

            _account = account;
            _postionID = position.Id;

            Exchange = account.SWExchangeInfo.KeyDTO.ExchangeName;
            SymbolExchange = instrument.SymbolExchange;

            Leverage = instrument.GetLeverageForCurrentMarginMode();
            Margin = instrument.MarginMode;
            // Falls back to an increment of 1 when the instrument gives none.
            IncrementSize = instrument.MarginAdjustmentIncrementSize ?? 1;
            IsHedgeMode = instrument.HedgeMode;


            _account = account;
            // Each notification is reduced to this position's entry or null. A 100 ms window is
            // kept only if it is non-empty, and its last item is used only if it is not null, so
            // bursts of updates cause one property refresh.
            _positionNotificationsSubject
                .Select(x => x.AddedOrUpdated.FirstOrDefault(c => c.Id == position.Id))
                .Buffer(TimeSpan.FromMilliseconds(100))
                .Where(x => x.Any())
                .Select(x => x.Last())
                .Where(x => x is not null)
                .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
                .Do(x =>
                {
                    CurrentMargin = x.MarginTotalSettlementCurrency;
                    SettlementCurrency = x.SettlementCurrency;
                    MaxMarginIncrease = x.MaxMarginIncrease;
                    MaxMarginDecrease = x.MaxMarginDecrease;
                    LiquidationPrice = x.LiquidationPriceQuoteCurrency;
                    QuoteCurrency = x.QuoteCurrency;
                    // A quantity of zero is treated as long; negative quantities mark a short
                    // position.
                    IsLongPosition = x.QuantityExchange >= 0;
                })
                .Subscribe();


            // The matched instrument item only triggers the refresh: the values are re-read from
            // the instrument captured at construction, not from the notification.
            _accountInstrumentNotificationsSubject
                .Select(x => x.AddedOrUpdated.FirstOrDefault(i => i.SymbolSW == position.SymbolSW))
                .Buffer(TimeSpan.FromMilliseconds(100))
                .Where(x => x.Any())
                .Select(x => x.Last())
                .Where(x => x is not null)
                .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
                .Do(x =>
                {
                    Leverage = instrument.GetLeverageForCurrentMarginMode();
                    Margin = instrument.MarginMode;
                    IsHedgeMode = instrument.HedgeMode;
                    IncrementSize = instrument.MarginAdjustmentIncrementSize ?? 1;
                })
                .Subscribe();

            // Registration comes after both pipelines are subscribed, because subjects do not
            // replay and an earlier notification would otherwise be lost.
            account.SubscribeToPositionsDeltas(SWSubscribeType.Subscribe, OnPositionDeltaUpdates);
            account.SubscribeToAccountInstrumentsUpdated(SWSubscribeType.Subscribe, OnAccountInstrumentUpdated);
        }

        [RelayCommand]
        private void SetMarginAdjustmentAmountFromPercentage(decimal percentage)
        {
            try
            {
                // Accepts 0 to 100 inclusive; anything else is thrown into the catch below and
                // only logged, leaving the amount unchanged.
                if (percentage is < 0 or > 100)
                {
                    throw new ArgumentOutOfRangeException("Percentage must be between 0 and 100");
                }

                // The ceiling depends on direction: MaxMarginIncrease when adding,
                // MaxMarginDecrease when removing.
                var maxMargin = IsIncreaseMarginSelected ? MaxMarginIncrease : MaxMarginDecrease;
                if (maxMargin.HasValue)
                {
                    // The product is passed to RoundDownToNearestValue with IncrementSize, so the
                    // result follows the exchange's adjustment step.
                    MarginAdjustmentAmount = (percentage * maxMargin).RoundDownToNearestValue(IncrementSize);

                }
                else
                {
                    // Without a known maximum, such as before the first position update arrives,
                    // the amount is cleared.
                    MarginAdjustmentAmount = null;
                }

            }
            catch (Exception e)
            {
                GlobalServices.Logger.Error_UI(e, nameof(SetMarginAdjustmentAmountFromPercentage));
            }
        }

        [RelayCommand]
        private void Clear()
        {
            MarginAdjustmentAmount = null;
        }

        /// <summary>
        /// Callbacks only forward into the subjects and finish at once; throttling and the switch
        /// to the UI thread happen in the pipelines.
        /// </summary>
        private Task OnAccountInstrumentUpdated(AccountInstrumentsNotification ai)
        {
            _accountInstrumentNotificationsSubject.OnNext(ai);
            return Task.CompletedTask;
        }
        private Task OnPositionDeltaUpdates(SWPositionNotification notification)
        {
            _positionNotificationsSubject.OnNext(notification);
            return Task.CompletedTask;
        }

        public async Task<DialogResult> DoYesWork()
        {
            if (_account == null) return DialogResult.Cancel;

            // A decrease is sent as a negative amount, for example 25 becomes -25; a null amount
            // stays null either way.
            decimal? amount = (IsIncreaseMarginSelected ? MarginAdjustmentAmount : (-1 * MarginAdjustmentAmount));

            // No amount means the dialog cancels without calling the exchange.
            if (!amount.HasValue) return DialogResult.Cancel;
            
            var result = await _account.TransferPositionMargin(_postionID, amount.Value);

            // A transfer that reports no success maps to Error rather than Cancel.
            return result.Success ? DialogResult.Yes : DialogResult.Error;
        }
        public void Dispose()
        {
            // Unregisters with the same method delegates used at registration.
            _account?.SubscribeToPositionsDeltas(SWSubscribeType.Unsubscribe, OnPositionDeltaUpdates);
            _account?.SubscribeToAccountInstrumentsUpdated(SWSubscribeType.Unsubscribe, OnAccountInstrumentUpdated);
            // Completing the subjects ends both pipelines, whose subscriptions are not otherwise
            // kept or disposed.
            _positionNotificationsSubject.OnCompleted();
            _accountInstrumentNotificationsSubject.OnCompleted();
        }
    }
}
