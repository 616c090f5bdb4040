/*
 * Shows a billing reminder banner whose wording severity, priority and closability come from the
 * amount due, whether the billing account is blocked, good-standing status and the current UTC day
 * of the month. Both billing subscriptions call the same update method, which rereads all inputs
 * each time. So either event recomputes the whole banner state. Property changes are posted to the
 * main thread scheduler. Two commands open the billing window or the contact-support dialog, and
 * errors from either are logged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Models.Enums;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Billing;
using MITEVEX.ViewModels.ViewModels.Help;
using System.Reactive.Concurrency;
using static MITEVEX.Utilities.GlobalServices;

namespace MITEVEX.ViewModels.ViewModels.Banner.BannerItemViewModels
{
    using Models = MITEVEX.Models;
    public partial class PaymentReminderBannerViewModel : BannerItemBaseViewModel
    {
        private readonly IBillingCredentials _billingCredentials;
        private readonly IBillingCashier _billingCashier;
        private readonly IBillingWebservice _billingWebservice;

        [ObservableProperty] public partial string DueDate { get; private set; }
        [ObservableProperty] public partial string SettleByDate { get; private set; }
        [ObservableProperty] public partial int? DaysRemaining { get; private set; }
        [ObservableProperty] public partial decimal AmountDue { get; private set; }
        [ObservableProperty] public partial int MessageSeverity { get; private set; }

        public PaymentReminderBannerViewModel(
            IBillingCashier billingCashier,
            IBillingWebservice billingWebservice,
            IBillingCredentials billingCredentials) : base()
        {
            _billingCashier = billingCashier;
            _billingWebservice = billingWebservice;
            _billingCredentials = billingCredentials;
            // Both events share one handler because UpdateBannerState reads the cashier and
            // credentials state directly rather than the event data.
            _billingCashier.SubscribeToMinimumAmountDueUSDCheck(Models.EngineModels.SWSubscribeType.UI, UpdateBannerState);
            _billingCredentials.SubscribeToBillingAccountBlockedChanged(Models.EngineModels.SWSubscribeType.UI, UpdateBannerState);
        }

        private async Task UpdateBannerState()
        {   
            // With no amount due (null or 0) and an unblocked account, the banner is hidden and
            // nothing else is computed.
            if ((_billingCashier.MinimumAmountDueUSD == null || 
                _billingCashier.MinimumAmountDueUSD == 0) && 
                !_billingCredentials.IsBillingAccountBlocked)
            {
                Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
                {
                    IsVisible = false;
                });

                return;
            }

            // Day 4 starts the "due" phase and the 7th of the current UTC month is the settle-by
            // date. For example, on the 2nd the low-priority branch runs, while from the 4th
            // onward the medium-priority countdown runs.
            int dayOfMonthBillsAreDueBy = 4;
            DateTime date = DateTime.UtcNow;
            DateTime firstDayOfMonth = new DateTime(date.Year, date.Month, 1);
            DateTime settleByDate = new DateTime(date.Year, date.Month, 7); //settle by date

            // Defaulting to true means a failed standing check is only logged at debug level, and
            // the banner falls through to the date-based branches.
            bool accInGoodStanding = true;
            try
            {
                accInGoodStanding = await _billingCashier.IsAccountInGoodStanding();
            }
            catch(Exception ex)
            {
                await Logger.Debug("Error checking if account is in good standing: " + ex.Message);
            }

            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                // GetValueOrDefault turns a null amount into 0. A null amount can reach here when
                // the account is blocked.
                AmountDue = _billingCashier.MinimumAmountDueUSD.GetValueOrDefault();
                DueDate = firstDayOfMonth.ToString("MMM yyyy");

                // A blocked account with nothing due gets severity -1, high priority and no close
                // button.
                if (AmountDue == 0 && _billingCredentials.IsBillingAccountBlocked)
                {
                    MessageSeverity = -1;
                    Priority = BannerPriority.High;
                    ShowCloseButton = false;
                }
                else if (!accInGoodStanding)
                {
                    // An account not in good standing shows no countdown and uses the first of the
                    // month as its settle-by text. Severity 3 with high priority applies when the
                    // account is also blocked, otherwise severity 2 with medium priority.
                    DaysRemaining = 0;
                    ShowCloseButton = false;
                    SettleByDate = firstDayOfMonth.ToString("dd-MMM");
                    if(_billingCredentials.IsBillingAccountBlocked)
                    {
                        MessageSeverity = 3;
                        Priority = BannerPriority.High;
                    }
                    else
                    {
                        MessageSeverity = 2;
                        Priority = BannerPriority.Medium;
                    }                    
                }
                else if(date.Day >= dayOfMonthBillsAreDueBy)
                {
                    MessageSeverity = 2;
                    // Days left until the 7th, clamped at zero. On the 5th, 7 − 5 = 2. On the
                    // 10th, 7 − 10 = −3 becomes 0.
                    int diff = (settleByDate - date.Date).Days;
                    if (diff < 0) diff = 0;
                    DaysRemaining = diff;
                    Priority = BannerPriority.Medium;
                    ShowCloseButton = false;
                    SettleByDate = settleByDate.ToString("dd-MMM");
                }
                else
                {
                    // Days 1 to 3 give the mildest, dismissible reminder with no settle-by date.
                    MessageSeverity = 1;
                    DaysRemaining = 0;
                    Priority = BannerPriority.Low;
                    ShowCloseButton = true;
                    SettleByDate = null;
                }

                // Every branch above ends with the banner visible. Hiding only happens in the
                // early-return path.
                IsVisible = true;
            });
        }

        [RelayCommand]
        private async Task ShowBillingAccountWindow()
        {
            try
            {
                // A new billing view model is built for each opening. Its cancellation token is
                // passed to the dialog config, and the view model is disposed once ShowDialog
                // returns.
                BillingViewModel billing = new BillingViewModel(
                    _billingCashier,
                    _billingWebservice);

                await DesktopServices.WindowDialogService.ShowDialog(new WindowDialogConfig()
                {
                    Title = "Billing",
                    Content = billing,
                    InitialSize = new DialogSize?(new DialogSize(1175, 1000)),
                    MinimumSize = new DialogSize?(new DialogSize(1000, 800)),
                    CancellationToken = new CancellationToken?(
                        billing.CancellationToken)
                });

                billing.Dispose();
            }
            catch (Exception ex)
            {
                // Exceptions from building or showing the dialog are logged here instead of
                // reaching the command.
                await Logger.Error_UI(ex, "ShowBillingAccountWindow");
            }
        }

        [RelayCommand]
        private async Task ShowContactSupportInformation()
        {
            try
            {
                await DesktopServices.WindowDialogService.ShowDialog(
                    "Contact Support",
                    new ContactSupportViewModel(),
                    "OK");
            }
            catch (Exception ex)
            {
                await Logger.Error_UI(ex, "ShowContactSupportInformation");
            }
        }
    }
}
