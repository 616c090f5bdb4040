/*
 * Lets the user change an account instrument's position mode, margin mode and leverage, then sends
 * those changes to the exchange account that owns it. The constructor copies the current settings
 * from the instrument's DTO and sets up reactive subscriptions. Switching margin mode loads that
 * mode's leverage into LeverageSelected and recomputes whether leverage is editable. Edits to
 * LeverageSelected flow back into that mode's leverage field. DoYesWork runs
 * UpdateAccountInstrument, which applies position mode, then margin mode, then leverage, skipping
 * the remaining steps after a failure, and reports failures through WarningMessage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.ViewModels.Instruments;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using MITEVEX.Models.DTO.Private;
using MITEVEX.ViewModels.Services;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation
{
    public partial class AdjustAccountInstrumentViewModel : ViewModelBase, IDoWorkDialogContent
    {

        /// <summary>
        /// Outcome of one exchange call; Message holds the call's DisplayString on success or its
        /// error text on failure.
        /// </summary>
        private record AdjustAccountInstrumentFeedback(bool IsSuccess, string Message);

        [ObservableProperty] public partial InstrumentViewModel AccountInstrument { get; private set; }

        /// <summary>
        /// Chosen position mode; a change is sent only when this differs from the instrument's
        /// current PositionMode.
        /// </summary>
        [ObservableProperty] PositionMode postionMode;

        [ObservableProperty] public partial MarginMode MarginMode { get; set; }

        /// <summary>
        /// Per-mode leverage values, seeded from the DTO and updated through LeverageSelected by
        /// UpdateSelectedLeverage.
        /// </summary>
        [ObservableProperty] decimal? leverageIsolated;

        [ObservableProperty] decimal? leverageCross;

        /// <summary>
        /// Leverage for whichever MarginMode is current; it acts as a view onto LeverageCross or
        /// LeverageIsolated.
        /// </summary>
        [ObservableProperty] public partial decimal? LeverageSelected { get; set; }

        [ObservableProperty] bool canAdjustPositionMode;

        /// <summary>
        /// The initial true is replaced in the constructor by the DTO's margin-mode adjustment
        /// level.
        /// </summary>
        [ObservableProperty] bool canAdjustMarginMode = true;

        [ObservableProperty] bool canAdjustLeverage;

        [ObservableProperty] public partial ExchangeName Exchange { get; set; }

        [ObservableProperty] string symbolExchange;

        [ObservableProperty] public partial string WarningMessage { get; private set; }

        public AdjustAccountInstrumentViewModel(InstrumentViewModel accountInstrumentViewModel) 
        {
            // Only an AccountInstrumentDTO carries account settings, so any other instrument type
            // is rejected with ArgumentException.
            AccountInstrumentDTO? accountInstrument = accountInstrumentViewModel.Instrument as AccountInstrumentDTO;
            if (accountInstrument == null) 
            {
                throw new ArgumentException("In order to adjust an account instrument an account instrument must be passed in"); 
            }
            AccountInstrument = accountInstrumentViewModel;
            Exchange = accountInstrument.ExchangeName;
            SymbolExchange = accountInstrument.SymbolExchange;
            MarginMode = accountInstrument.MarginMode;
            PostionMode = accountInstrument.PositionMode;
            LeverageCross = accountInstrument.CrossMarginLeverage;
            LeverageIsolated = accountInstrument.IsolatedMarginLeverage;
            CanAdjustPositionMode = accountInstrument.CanAdjustHedgeMode;
            CanAdjustMarginMode = accountInstrument.MarginModeAdjustmentLevel != AdjustmentLevel.None;
            // Switching to Cross copies LeverageCross into LeverageSelected, and the next
            // subscription then writes that same value back to LeverageCross, so the round trip
            // leaves values unchanged.
            this.WhenAnyValue(x => x.MarginMode)
                .Do(x => LeverageSelected = x == MarginMode.Cross ? LeverageCross : LeverageIsolated)
                .Subscribe(x => UpdateCanAdjustLeverage(x));
            // Routes user edits of the shared leverage box into the field for the current margin
            // mode.
            this.WhenAnyValue(x => x.LeverageSelected)
                .Do(x => UpdateSelectedLeverage(x))
                .Subscribe();
            // The warning text follows the instrument's IsActiveInterest flag and is cleared to
            // empty when it is false.
            this.WhenAnyValue(x => x.AccountInstrument.IsActiveInterest)
                .Select(x => 
                {
                    return x ? "You currently have open orders or positions.\r\nPosition Mode modifications may not be allowed by the exchange."
                            : string.Empty;
                })
                .Do(x => WarningMessage = x)
                .Subscribe();
        }

        private void UpdateSelectedLeverage(decimal? selectedLeveage) 
        {
            // Margin modes other than Cross and Isolated leave both leverage fields untouched.
            switch(MarginMode) 
            {
                case MarginMode.Cross: LeverageCross = selectedLeveage; break;
                case MarginMode.Isolated: LeverageIsolated = selectedLeveage; break;
            }
        }

        private void UpdateCanAdjustLeverage(MarginMode marginMode) 
        {
            // Cross reads the cross leverage adjustment level; every other mode falls through to
            // the isolated level.
            if(MarginMode == MarginMode.Cross) 
            {
                CanAdjustLeverage = AccountInstrument.CrossMarginLeverageAdjustmentLevel != AdjustmentLevel.None;
                return;
            }
            CanAdjustLeverage = AccountInstrument.IsolatedMarginLeverageAdjustmentLevel  != AdjustmentLevel.None;
        }

        /// <summary>
        /// True only when margin-mode changes are allowed and the chosen mode differs from the
        /// instrument's current mode.
        /// </summary>
        private bool CanAndShouldChangeMarginMode() 
        {
            if(AccountInstrument == null) { return false; }
            if (AccountInstrument.MarginModeAdjustmentLevel == AdjustmentLevel.None) { return false; }
            if (MarginMode == this.AccountInstrument.MarginMode) { return false; }
            return true;
        }

        /// <summary>
        /// For Cross or Isolated this returns false when adjustment is disallowed, the leverage is
        /// null, or it equals the instrument's value, e.g. LeverageCross 10 against a current cross
        /// leverage of 10; any other mode returns true.
        /// </summary>
        private bool CanAndShouldChangeLeverage() 
        {
            if (AccountInstrument == null) { return false; }
            if (MarginMode == MarginMode.Cross)
            {
                if (AccountInstrument.CrossMarginLeverageAdjustmentLevel == AdjustmentLevel.None || LeverageCross == null || this.AccountInstrument.CrossMarginLeverage == LeverageCross) { return false; }
            }
            if (MarginMode == MarginMode.Isolated)
            {
                if (AccountInstrument.IsolatedMarginLeverageAdjustmentLevel == AdjustmentLevel.None || LeverageIsolated == null || this.AccountInstrument.IsolatedMarginLeverage == LeverageIsolated) { return false; }
            }
            return true;
        }

        private bool CanAndShouldChangePositionMode() 
        {
            if (AccountInstrument == null) { return false; }
            if (AccountInstrument.CanAdjustHedgeMode == false) { return false; }
            return PostionMode != AccountInstrument.PositionMode;
        }

        /// <summary>
        /// Builds one feedback per attempted step. If nothing changed, the list is empty, and
        /// DoYesWork then treats the call as successful because All is true on an empty list.
        /// </summary>
        private  async Task<List<AdjustAccountInstrumentFeedback>> UpdateAccountInstrument()
        {
            AccountInstrumentDTO accountInstrument;
            if (AccountInstrument is not null)
            {
                var instrument = AccountInstrument.Instrument;
                if(instrument is not AccountInstrumentDTO castedInstrument) 
                {
                    throw new Exception("Cannot adjust exchange instrument. An account instrument must be supplied.");
                }
                accountInstrument = castedInstrument;
            }
            else 
            {
                //this should never get called
                throw new Exception("Cannot adjust exchange instrument. An account instrument must be supplied.");
            }
            var subway = DesktopServices.Subway;
            // The exchange account is found by the DTO's ApiKeyUniqueId; a missing account throws
            // before any change is sent.
            if(!subway.TryGetSWExchange(accountInstrument.ApiKeyUniqueId, out MITEVEX.Models.Interfaces.ISWExchange? account)) 
            {
                throw new Exception("Cannot find account associated with instrument");
            }
            var feedbacks = new List<AdjustAccountInstrumentFeedback>();
            var success = true;
            // Position mode is applied first. Its error text gets a note because the exchange may
            // refuse the change over positions or orders on other instruments.
            if (CanAndShouldChangePositionMode())
            {
                var feedback = await account.ChangePositionMode(accountInstrument.SymbolSW, PostionMode, false);
                success &= feedback.Success;
                var message = feedback.Success ? feedback.DisplayString
                    : feedback.ErrorMessage + Environment.NewLine + "This may include positions/orders on other instruments";
                feedbacks.Add(new AdjustAccountInstrumentFeedback(feedback.Success, message));
            }
            // The success flag gates later steps, so a failed position-mode change skips both
            // margin mode and leverage.
            if(success && CanAndShouldChangeMarginMode()) 
            {
                var feedback = await account.AdjustAccountInstrumentMarginMode(accountInstrument.SymbolSW, MarginMode);
                success &= feedback.Success;
                feedbacks.Add(new AdjustAccountInstrumentFeedback(feedback.Success, feedback.Success ? feedback.DisplayString : feedback.ErrorMessage));
            }
            if(success && CanAndShouldChangeLeverage()) 
            {
                // LeverageSelected is checked separately from the per-mode fields; if it is null,
                // a failed feedback is recorded without calling the exchange.
                if (this.LeverageSelected == null)
                {
                    success = false;
                    feedbacks.Add(new AdjustAccountInstrumentFeedback(false, "Leverage not set"));
                }
                else 
                {
                    // Leverage is the last step, so its result goes only into the feedback list
                    // and not into the success flag.
                    var feedback = await account.AdjustAccountInstrumentLeverage(accountInstrument.SymbolSW, this.LeverageSelected.Value);
                    feedbacks.Add(new AdjustAccountInstrumentFeedback(feedback.Success, feedback.Success ? feedback.DisplayString : feedback.ErrorMessage));
                }
            }
            return feedbacks;
        }

        /// <summary>
        /// CommunityToolkit generates SetMarginModeCommand; setting MarginMode triggers the
        /// leverage subscriptions set up in the constructor.
        /// </summary>
        [RelayCommand]
        private void SetMarginMode(MarginMode marginMode) 
        {
           MarginMode = marginMode;
        }

        [RelayCommand]
        private void SetPositionMode(PositionMode positionMode) 
        {
           PostionMode = positionMode;
        }

        /// <summary>
        /// Exceptions from UpdateAccountInstrument propagate to the caller. On any failed step, all
        /// messages, including those of successful steps, are joined into WarningMessage and Cancel
        /// keeps the dialog's result from being OK.
        /// </summary>
        public async Task<DialogResult> DoYesWork()
        {
            var feedbacks = await this.UpdateAccountInstrument();
            var success = feedbacks.All(x => x.IsSuccess);
            if (!success)
            {
                var description = string.Join(Environment.NewLine,
                feedbacks.Select(x => x.Message));
                WarningMessage = description;
                return DialogResult.Cancel;
            }
            return DialogResult.OK;
        }

    }
}
