/*
 * Drives the billing screen: loads account, affiliate, deposit, usage and pending-payment data
 * from the billing web service in parallel, then derives the bound balances, totals and user list
 * from them. The constructor sets the guest flag and the period start, builds the three chart view
 * models with that date and schedules Init on the main thread. Changing SelectedTradingPeriod
 * recomputes SelectedPeriodDate, the totals and the date range, and the new date flows into the
 * chart view models. Balances follow a cashier callback, pending payments refresh every 15
 * seconds, commands open payment, history and affiliate dialogs, and Dispose releases the
 * callback, timer and children.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.Models.UIModels;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Billing.PaymentViewModels;
using MITEVEX.WebService.Models;
using System.Collections.ObjectModel;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels.Common;

namespace MITEVEX.ViewModels.ViewModels.Billing;

public partial class BillingViewModel : ViewModelBase, IDisposable
{
    #region Properties

    [ObservableProperty]
    public partial string AccountName { get; private set; }

    [ObservableProperty]
    public partial int? AccountId { get; private set; }

    [ObservableProperty]
    public partial string AffiliateCode { get; private set; }

    /// <summary>
    /// Shows "-" until SetInfoFromAffiliates finds a non-null referrer; a null referrer leaves the
    /// current text in place.
    /// </summary>
    [ObservableProperty]
    public partial string RefferedBy { get; private set; } = "-";

    /// <summary>
    /// Count of affiliated users, held as decimal? for display.
    /// </summary>
    [ObservableProperty]
    public partial decimal? NumberOfAffiliates { get; private set; }

    /// <summary>
    /// Sum of TotalCreditsEarned over all affiliated users.
    /// </summary>
    [ObservableProperty]
    public partial decimal? TradeVolumeEarned { get; private set; }

    /// <summary>
    /// Holds the cashier balance when it is zero or positive; otherwise 0, with the shortfall moved
    /// to UnpaidTradedVolume.
    /// </summary>
    [ObservableProperty]
    public partial decimal? AvailableVolumeToTrade { get; private set; }

    [ObservableProperty]
    public partial decimal? UnpaidTradedVolume { get; private set; }

    /// <summary>
    /// Taken from the cashier's minimum amount due in USD and used as the due amount of each
    /// Payment this class builds.
    /// </summary>
    [ObservableProperty]
    public partial decimal? AmountDue { get; private set; }

    [ObservableProperty]
    public partial decimal? TradingFee { get; private set; }

    /// <summary>
    /// Sum of CreditsAdded for deposits dated strictly after SelectedPeriodDate.
    /// </summary>
    [ObservableProperty]
    public partial decimal? VolumeCredited { get; private set; }

    /// <summary>
    /// Sum of CreditsUsed across all users for entries dated on or after SelectedPeriodDate.
    /// </summary>
    [ObservableProperty]
    public partial decimal? VolumeTraded { get; private set; }

    /// <summary>
    /// VolumeTraded divided by the whole days from SelectedPeriodDate to today.
    /// </summary>
    [ObservableProperty]
    public partial decimal? DailyAverage { get; private set; }

    /// <summary>
    /// Email of the user with the largest positive credit use in the period; keeps its previous
    /// value when nobody used any.
    /// </summary>
    [ObservableProperty]
    public partial string HighestUser { get; private set; } = "-";

    /// <summary>
    /// Expected to be one of the TradingPeriods entries; any other value leaves SelectedPeriodDate
    /// as it was.
    /// </summary>
    [ObservableProperty]
    public partial string SelectedTradingPeriod { get; set; } = "3m";

    public ObservableCollection<string> TradingPeriods { get; } = new() { "1w", "1m", "3m" };

    /// <summary>
    /// Runs from the period start to yesterday (UTC), each as dd/MMM/yyyy, and is rebuilt whenever
    /// the period changes.
    /// </summary>
    [ObservableProperty]
    public partial string TradingPeriodDateRange { get; private set; } = "-";

    [ObservableProperty]
    public partial string MoreInfoUrl { get; private set; } = "https://www.vendor.example/faqs/affiliate-program";

    /// <summary>
    /// Filled by SetEmails after loading: the logged-in user first, then the primary user, then
    /// others, ending with a "+ N others" style entry when there are too many.
    /// </summary>
    public ObservableCollection<string> Users { get; }= new ();

    public static string BillingCurrency => "USD";

    /// <summary>
    /// Number of incomplete payments from the last load or 15-second refresh, 0 when none have been
    /// loaded.
    /// </summary>
    [ObservableProperty]
    public partial decimal PendingPayments { get; private set; }

    [ObservableProperty]
    public partial string PendingPaymentsText { get; private set; } = "You have a pending payment";

    /// <summary>
    /// Start of the selected trading period: the period length back from now plus one extra day.
    /// The date filters in this class and in the chart view models read it.
    /// </summary>
    [ObservableProperty]
    public partial DateTime SelectedPeriodDate { get; private set; }

    /// <summary>
    /// Evaluated once in the constructor; true when nobody is signed in or the signed-in user is a
    /// guest.
    /// </summary>
    [ObservableProperty]
    public partial bool IsGuestUser { get; private set; }
    #endregion

    /// <summary>
    /// Shared initial size for the payment dialogs opened by TryContinuePendingPayments and
    /// MakePayment.
    /// </summary>
    readonly DialogSize _paymentDialogSize = new(415, 535);

    /// <summary>
    /// Deposits whose description contains this text count as affiliate payments; the two history
    /// commands split deposits on it.
    /// </summary>
    const string _affiliateDepositDescription = "Affiliate Credits";
    /// <summary>
    /// Cancelled when Init fails and exposed through CancellationToken; disposed in Dispose.
    /// </summary>
    readonly CancellationTokenSource _cancellationTokenSource = new();
    
    BillingAccount? _billingAccount;
    UserAffiliates? _affiliates;
    /// <summary>
    /// Credits used per email within the selected period; seeded by SetInfoForTotals and re-zeroed
    /// and refilled by UpdateTotalsForPeriod.
    /// </summary>
    Dictionary<string, long> _creditsByUser = new();
    /// <summary>
    /// Null until the first load; FindLatestIncompletePayment and SetPendingPayments treat null as
    /// no pending payments.
    /// </summary>
    List<OutstandingTransaction>? _incompletePayments;
    /// <summary>
    /// These lists start empty so the first WhenAnyValue emission in Init, which fires before
    /// loading finishes, can run UpdateTotalsForPeriod without its null check throwing.
    /// </summary>
    List<RunningDailyTallyItem> _dailyTallies = new();
    List<BillingDeposit> _deposits = new();
    List<CreditsUsedByUser> _dailyCreditsByUser = new();
    /// <summary>
    /// Handle of the 15-second pending-payment timer, created at the end of a successful Init and
    /// disposed in Dispose.
    /// </summary>
    IDisposable? _updatePendingPayments;
    readonly IBillingCashier _billingCashier;
    readonly IBillingWebservice _billingWebservice;

    public readonly CancellationToken CancellationToken;
    public UsageByExchangeViewModel UsageByExchange { get; }
    public UsageByUserViewModel UsageByUser { get; }
    public TradingVolumeHistoryViewModel TradingVolumeHistory { get; }

    public BillingViewModel(IBillingCashier billingCashier, IBillingWebservice billingWebservice)
    {
        _billingCashier = billingCashier;
        _billingWebservice = billingWebservice;
        IsGuestUser = DesktopServices.Credentials.SignedInUser is null || DesktopServices.Credentials.SignedInUser.IsGuest();
        // Must run before the chart view models are built, because each receives its starting date
        // here.
        SetSelectedPeriodDate();

        UsageByExchange = new UsageByExchangeViewModel(billingWebservice, SelectedPeriodDate);
        UsageByUser = new UsageByUserViewModel(billingWebservice, SelectedPeriodDate);
        TradingVolumeHistory = new TradingVolumeHistoryViewModel(billingWebservice, SelectedPeriodDate);

        CancellationToken = _cancellationTokenSource.Token;

        // Registers UpdateAvailableCredits for balance changes; Dispose removes the same delegate
        // with SWSubscribeType.Remove.
        billingCashier.SubscribeToAvailableCreditsChanged(SWSubscribeType.Add, UpdateAvailableCredits);

        // Init runs later on the main thread scheduler, so the constructor returns before any data
        // is loaded and bound properties keep their defaults until SetValues runs.
        _ = RxApp.MainThreadScheduler.Schedule(async () => { await Init(); });
    }

    /// <summary>
    /// Loads all billing data and wires up the period reactions; a failure while loading or in
    /// SetValues ends in the catch, which reports the error and cancels the token source.
    /// </summary>
    async Task Init()
    {
        try
        {
            // WhenAnyValue emits the current value on subscription, so this runs once immediately,
            // with the lists still empty, and again on each period change. SetSelectedPeriodDate
            // runs first because the totals and date range read SelectedPeriodDate.
            this.WhenAnyValue(billingViewModel => billingViewModel.SelectedTradingPeriod)
                .Do(selectedTradingPeriod =>
                {
                    try
                    {
                        SetSelectedPeriodDate();
                        UpdateTotalsForPeriod();
                        UpdateTradingPeriodDateRange();
                    }
                    catch (Exception exception)
                    {
                        GlobalServices.Logger.Error(exception, nameof(Init));
                    }
                })
                .Subscribe();

            // Pushes each new period start into the three chart view models; also fires once at
            // subscription with the constructor's date.
            this.WhenAnyValue(billingViewModel => billingViewModel.SelectedPeriodDate)
                .Do(selectedPeriodDate =>
                {
                    try
                    {
                        UsageByExchange.SelectedPeriod = selectedPeriodDate;
                        UsageByUser.SelectedPeriod = selectedPeriodDate;
                        TradingVolumeHistory.SelectedPeriod = selectedPeriodDate;
                    }
                    catch (Exception exception)
                    {
                        GlobalServices.Logger.Error(exception, nameof(Init));
                    }
                })
                .Subscribe();

            // Building the list starts all nine loads at once, so they run while the overlay
            // service is awaited below.
            var tasks = new List<Task>
            {
                SetIncompletePayments(),
                SetBillingAccount(),
                SetAffiliates(),
                SetDeposits(),
                SetDailyTallies(),
                SetDailyCreditsByUser(),
                PieChartUsageByExchngeInit(),
                PieChartUsageByUserInit(),
                CartesianChartTradingVolHistoryInit()
            };

            // The loading overlay needs the dialog service, which may not be available right after
            // construction; WaitForOverlayDialog throws after about two seconds, sending control
            // to the catch.
            var overlayService = await WaitForOverlayDialog();
            var loadingDialogViewModel = LoadingDialogViewModel.ShowLoading(overlayService);

            // Each Set* loader throws NullReferenceException when the web service returns null, so
            // one missing result fails the whole load.
            await Task.WhenAll(tasks).WithAggregatedExceptions();

            // Derived values are set only after every loader has finished, since SetValues reads
            // the account, affiliates, deposits and daily credits together.
            SetValues();

            await loadingDialogViewModel.Hide();

            // Every 15 seconds the pending-payment count is reloaded on the main thread; errors
            // are logged inside UpdatePendingPayments so the timer keeps running.
            _updatePendingPayments = Observable.Interval(TimeSpan.FromMilliseconds(15000))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(async _ => await UpdatePendingPayments())
                .Subscribe();
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e, nameof(Init));
            try
            {
                // Prefers the in-view overlay for the error message and falls back to a window
                // dialog if the overlay cannot be obtained or fails.
                var overlayDialogService = await WaitForOverlayDialog();
                await overlayDialogService.ShowMessage("Error Occurred", "Could not load billing", "OK");
            }
            catch
            {
                await DesktopServices.WindowDialogService.ShowDialog("Error Occurred", "Could not load billing", "OK");
            }
            finally
            {
                // Runs after whichever dialog path was taken, signalling CancellationToken so its
                // observers can see that loading failed.
                await _cancellationTokenSource.CancelAsync();
            }
        }
    }

    /// <summary>
    /// Cashier callback; the argument is not used. SetAccountBalances is scheduled on the main
    /// thread because it sets bound properties, and this method returns without waiting for it.
    /// </summary>
    async Task UpdateAvailableCredits(EmptyBufferType e)
    {
        try
        {
            _ = RxApp.MainThreadScheduler.Schedule(SetAccountBalances);
        }
        catch (Exception exception)
        {
            await GlobalServices.Logger.Error(exception, nameof(UpdateAvailableCredits));
        }
    }

    /// <summary>
    /// Asks for the service, waits 100 ms and tries again until roughly two seconds have passed,
    /// about twenty lookups, then throws.
    /// </summary>
    async Task<IOverlayDialogService> WaitForOverlayDialog()
    {
        var expiry = DateTime.UtcNow.AddSeconds(2);

        do
        {
            var service = GetService<IOverlayDialogService>();

            if (service is not null)
                return service;

            await Task.Delay(100);

        } while (DateTime.UtcNow <= expiry);

        throw new Exception("Could not get IOverlayDialogService in BillingViewModel");
    }

    /// <summary>
    /// Order matters: account info and emails need _billingAccount, SetInfoForTotals seeds
    /// _creditsByUser from the account emails before computing totals, and the date range and
    /// pending count come last. Any throw here reaches Init's catch.
    /// </summary>
    void SetValues()
    {
        SetInfoFromBillingAccount();
        SetEmails();
        SetAccountBalances();
        SetInfoFromAffiliates();
        SetInfoForTotals();
        UpdateTradingPeriodDateRange();
        SetPendingPayments();
    }

    void SetPendingPayments()
    {
        // Counts cached incomplete payments; a null list counts as zero.
        if (_incompletePayments is not null)
        {
            PendingPayments = _incompletePayments.Count;
        }
        else
        {
            PendingPayments = 0;
        }

        if (PendingPayments > 0 || PendingPayments == 0)
        {
            PendingPaymentsText = "You have pending payments";
        }
        else
        {
            PendingPaymentsText = "You have a pending payment";
        }
    }

    /// <summary>
    /// Timer body: reloads the incomplete payments and recounts them; a failed load is only logged
    /// and the previous list stays in place.
    /// </summary>
    async Task UpdatePendingPayments()
    {
        try
        {
            await SetIncompletePayments();
            SetPendingPayments();
        }
        catch (Exception exception)
        {
            await GlobalServices.Logger.Error(exception, nameof(UpdatePendingPayments));
        }
    }

    [RelayCommand]
    async Task TryContinuePendingPayments()
    {
        try
        {
            var latestPendingPayment = await GetLatestIncompletePayment();

            if (latestPendingPayment is null)
                return;

            // The payment view model is disposed when this method leaves, after the dialog closes;
            // its CancellationToken is handed to the dialog config.
            using var makePayment = await GetIncompletePayment(latestPendingPayment);

            try
            {
                _ = await DesktopServices.WindowDialogService.ShowDialog(new WindowDialogConfig
                {
                    Title = "Payment",
                    Content = makePayment,
                    InitialSize = _paymentDialogSize,
                    CancellationToken = makePayment.CancellationToken
                });
            }
            catch (Exception exception)
            {
                await GlobalServices.Logger.Error(exception, nameof(TryContinuePendingPayments));
            }
        }
        catch (Exception exception)
        {
            // The outer handler covers the status lookups; errors from the dialog itself are
            // logged by the inner handler without a message to the user.
            await GlobalServices.Logger.Error(exception, nameof(TryContinuePendingPayments));
            await DesktopServices.WindowDialogService.ShowDialog("Error occurred", "Could not continue payment", "OK");
        }
    }

    [RelayCommand]
    async Task ViewAffiliatePaymentHistory()
    {
        try
        {
            // Affiliate history keeps only deposits whose description contains the affiliate
            // marker and leaves pending payments out.
            await ViewDepositHistory("Affiliate Payment History", description => description.Contains(_affiliateDepositDescription), false);
        }
        catch (Exception exception)
        {
            await GlobalServices.Logger.Error(exception, nameof(ViewAffiliatePaymentHistory));

            try
            {
                var dialog = GetService<IOverlayDialogService>();
                if (dialog is not null) await dialog.ShowMessage("Error occurred", "Could not get affiliate deposits", "OK");
            }
            catch (Exception exception2)
            {
                await GlobalServices.Logger.Error(exception2, nameof(ViewAffiliatePaymentHistory));
            }
        }
    }

    [RelayCommand]
    async Task ViewPaymentHistory()
    {
        try
        {
            // Regular history is the complement: deposits without the marker, with pending
            // payments included.
            await ViewDepositHistory("Payment History", description => !description.Contains(_affiliateDepositDescription), true);
        }
        catch (Exception exception)
        {
            await GlobalServices.Logger.Error(exception, nameof(ViewPaymentHistory));

            try
            {
                var dialog = GetService<IOverlayDialogService>();
                if (dialog is not null) await dialog.ShowMessage("Error occurred", "Could not get deposits", "OK");
            }
            catch (Exception exception2)
            {
                await GlobalServices.Logger.Error(exception2, nameof(ViewPaymentHistory));
            }
        }
    }

    /// <summary>
    /// Creates a deposit grid with the given filter, shows it in a resizable window and disposes it
    /// afterwards in every case. If showing fails, the message goes to the grid's own overlay;
    /// without one, a new exception is thrown so the calling command shows its own message.
    /// </summary>
    async Task ViewDepositHistory(string title, Func<string, bool> filterFunction, bool includePendingPayments)
    {
        var paymentHistory = new BillingDepositsGridViewModel(_billingWebservice, filterFunction, includePendingPayments);

        try
        {
            await DesktopServices.WindowDialogService.ShowDialog(new WindowDialogConfig
            {
                Title = title,
                Content = paymentHistory,
                InitialSize = new DialogSize(1150, 575),
                MinimumSize = new DialogSize(600, 350),
                CancellationToken = paymentHistory.CancellationToken
            });
        }
        catch (Exception exception)
        {
            await GlobalServices.Logger.Error(exception, nameof(ViewDepositHistory));
            var overlayDialogService = paymentHistory.GetService<IOverlayDialogService>();

            if (overlayDialogService is not null)
            {
                await overlayDialogService.ShowMessage("Error occurred", "Could not get deposits", "OK");
            }
            else
            {
                throw new Exception("IOverlayService could not be found");
            }
        }
        finally
        {
            paymentHistory.Dispose();
        }
    }

    [RelayCommand]
    async Task MakePayment()
    {
        try
        {
            var latestPendingPayment = await GetLatestIncompletePayment();

            MainPaymentViewModel? paymentDialog;

            if (latestPendingPayment is not null)
            {
                paymentDialog = await TryGetIncompletePayment(latestPendingPayment);
            }
            else
            {
                // New payment: no coin type, coin amount, transaction id or status yet, only the
                // amount due.
                paymentDialog = new MainPaymentViewModel(new Payment(null, null, AmountDue, null, null), _billingWebservice, _billingCashier);
            }

            if (paymentDialog is null)
                return;

            // Disposes the payment view model once the dialog returns or fails.
            using (paymentDialog)
            {
                try
                {
                    _ = await DesktopServices.WindowDialogService.ShowDialog(new WindowDialogConfig
                    {
                        Title = "Payment",
                        Content = paymentDialog,
                        InitialSize = _paymentDialogSize,
                        CancellationToken = paymentDialog.CancellationToken
                    });
                }
                catch (Exception exception)
                {
                    await GlobalServices.Logger.Error(exception, nameof(MakePayment));
                }
            }
        }
        catch (Exception exception)
        {
            // Logging and the error dialog are themselves guarded, so a failure there is only
            // logged.
            try
            {
                await GlobalServices.Logger.Error(exception, nameof(MakePayment));
                await DesktopServices.WindowDialogService.ShowDialog("Error occurred", "Could not create payment", "OK");
            }
            catch (Exception exception2)
            {
                await GlobalServices.Logger.Error(exception2, nameof(MakePayment));
            }
        }
    }

    [RelayCommand]
    async Task UpdateUserAffiliate()
    {
        try
        {
            var dialog = GetService<IOverlayDialogService>();

            if (dialog is null)
            {
                await GlobalServices.Logger.Error("Could not get IOverlayDialogService", nameof(UpdateUserAffiliate));
                return;
            }

            if (!string.IsNullOrWhiteSpace(AffiliateCode))
            {
                if (await dialog.ShowMessage(null,
                        $"You already have an Affiliate Code. Changing your affiliate code will cause your current code to stop working.{Environment.NewLine}" +
                        $"You existing affiliates will not be affected.{Environment.NewLine}" +
                        $"Are you sure you want to continue?",
                        "Yes",
                        "No") != DialogResult.OK)
                {
                    return;
                }
            }

            var newCode = "";

            // codeExists stays null until the service has been asked, so the loop repeats on
            // invalid input as well as on codes already taken, and ends only when the service
            // reports false.
            bool? codeExists = null;
            while (codeExists is null || codeExists == true)
            {
                // The last entered text is passed back in, so after a rejected code the user edits
                // it instead of retyping it.
                var input = new TextInputViewModel(newCode, "Affiliate Code", 25, false);
                if (await dialog.ShowMessage(null, input, "OK", null, "Cancel") != DialogResult.OK || string.IsNullOrWhiteSpace(input.Text))
                    return;

                newCode = input.Text;

                // char.IsLetterOrDigit accepts Unicode letters and digits, not only ASCII; spaces
                // and punctuation are rejected.
                if (!newCode.All(char.IsLetterOrDigit))
                {
                    await dialog.ShowMessage(null, "Affiliate code must be made up on letters and numbers only without any spaces", "OK");
                    continue;
                }

                codeExists = await _billingWebservice.CheckAffiliateCodeStatus(newCode);

                if (codeExists == true)
                {
                    await dialog.ShowMessage(null, "This affiliate code is already in use", "OK");
                }
            }

            // Only reached with a code the service reported as free.
            var result = await _billingWebservice.UpdateUserAffiliate(newCode);
            if (result)
            {
                await dialog.ShowMessage(null, "Affiliate code updated", "OK");
            }
            else
            {
                await dialog.ShowMessage(null, "Failed to update affiliate code. Please try again or contact support.", "OK");
            }

            // Affiliate data is reloaded and reapplied whether or not the update succeeded;
            // SetInfoFromAffiliates keeps the old AffiliateCode if the reloaded one is null.
            await SetAffiliates();
            SetInfoFromAffiliates();
        }
        catch (Exception exception)
        {
            await GlobalServices.Logger.Error(exception, nameof(UpdateUserAffiliate));
        }
    }

    /// <summary>
    /// Looks up the current status of an incomplete payment, under a loading overlay when one is
    /// available, and wraps it in a payment view model carrying coin type, coin amount, transaction
    /// id, status and AmountDue.
    /// </summary>
    async Task<MainPaymentViewModel> GetIncompletePayment(OutstandingTransaction incompletePayment)
    {
        var dialog = GetService<IOverlayDialogService>();

        PaymentStatusResult paymentStatus;

        if (dialog is not null)
        {
            var loadingDialogViewModel = LoadingDialogViewModel.ShowLoading(dialog);
            paymentStatus = await _billingWebservice.GetPaymentStatus(incompletePayment.AlfaCoinsTransactionId);
            await loadingDialogViewModel.Hide();
        }
        else
        {
            paymentStatus = await _billingWebservice.GetPaymentStatus(incompletePayment.AlfaCoinsTransactionId);
        }

        // Three provider coin identifiers are renamed to short symbols; any other Type passes
        // through unchanged.
        switch (paymentStatus.Type)
        {
            case "litecointestnet":
                paymentStatus.Type = "LTC";
                break;
            case "tethererc20":
                paymentStatus.Type = "USDT";
                break;
            case "usdcoin":
                paymentStatus.Type = "USDC";
                break;
        }

        return new MainPaymentViewModel(
            new Payment(paymentStatus.Type, paymentStatus.Amount, AmountDue, incompletePayment.AlfaCoinsTransactionId, paymentStatus)
            , _billingWebservice, _billingCashier);
    }

    /// <summary>
    /// Asks whether to resume. OK resumes the old payment, None or Cancel yields null so the caller
    /// opens nothing, and any other answer starts a fresh payment for AmountDue.
    /// </summary>
    async Task<MainPaymentViewModel?> TryGetIncompletePayment(OutstandingTransaction incompletePayment)
    {
        var response = await DesktopServices.WindowDialogService.ShowDialog("Continue Payment",
            $"You have a previous incomplete payment awaiting payment or confirmation.{Environment.NewLine}" +
            $"Do you want to continue this payment?", "Continue", "No");

        if (response is DialogResult.None or DialogResult.Cancel)
            return null;

        if (response == DialogResult.OK)
        {
            return await GetIncompletePayment(incompletePayment);
        }

        return new MainPaymentViewModel(new Payment(null, null, AmountDue, null, null), _billingWebservice, _billingCashier);
    }

    /// <summary>
    /// Shows a loading overlay around the search only when the overlay service is available.
    /// </summary>
    async Task<OutstandingTransaction?> GetLatestIncompletePayment()
    {
        LoadingDialogViewModel? loadingDialogViewModel = null;
        var dialog = GetService<IOverlayDialogService>();

        if (dialog is not null)
        {
            loadingDialogViewModel = LoadingDialogViewModel.ShowLoading(dialog);
        }

        var incompletePayment = await FindLatestIncompletePayment();

        if (loadingDialogViewModel is not null)
        {
            await loadingDialogViewModel.Hide();
        }

        return incompletePayment;
    }

    /// <summary>
    /// Walks the cached list from its last entry backwards, asking the service for each status in
    /// turn and stopping at the first that is neither Paid nor Confirmed. Example: three entries
    /// whose last is Paid and middle one is pending cost two requests and return the middle one. A
    /// null or empty list gives null.
    /// </summary>
    async Task<OutstandingTransaction?> FindLatestIncompletePayment()
    {
        if (_incompletePayments is null)
            return null;

        for (var i = _incompletePayments.Count - 1; i >= 0; i--)
        {
            var outstandingTransaction = await _billingWebservice.GetPaymentStatus(_incompletePayments[i].AlfaCoinsTransactionId);

            if (IsContinuablePaymentStatus(outstandingTransaction.PaymentStatus))
            {
                return _incompletePayments[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Anything besides Paid and Confirmed counts as continuable.
    /// </summary>
    bool IsContinuablePaymentStatus(PaymentStatus paymentStatus)
    {
        return paymentStatus is not PaymentStatus.Paid and not PaymentStatus.Confirmed;
    }

    void UpdateTradingPeriodDateRange()
    {
        // Example: with 1w selected, the range starts eight days ago and ends yesterday, both in
        // UTC.
        TradingPeriodDateRange = $"{SelectedPeriodDate:dd/MMM/yyyy}-{DateTime.UtcNow.AddDays(-1):dd/MMM/yyyy}";
    }

    /// <summary>
    /// Seeds _creditsByUser with zero for every account email (primary, logged in and others,
    /// duplicates dropped by the HashSet) so users without usage still appear, then computes the
    /// period totals. Needs _billingAccount loaded.
    /// </summary>
    void SetInfoForTotals()
    {
        if (_billingAccount is null) throw new NullReferenceException();

        HashSet<string> emails = [];

        emails.Add(_billingAccount.AccountUserEmails.PrimaryUserEmail);
        emails.Add(_billingAccount.AccountUserEmails.LoggedInUserEmail);

        foreach (var email in _billingAccount.AccountUserEmails.OtherUserEmails)
        {
            emails.Add(email);
        }

        _creditsByUser = new Dictionary<string, long>();

        emails.ToList().ForEach(email => _creditsByUser.TryAdd(email, 0));

        UpdateTotalsForPeriod();
    }

    /// <summary>
    /// Splits the signed cashier balance: a balance of -250 gives AvailableVolumeToTrade 0 and
    /// UnpaidTradedVolume 250, while 400 gives 400 and 0. A missing balance throws, is only logged,
    /// and leaves the previous values.
    /// </summary>
    void SetAccountBalances()
    {
        try
        {
            var balance = _billingCashier.CurrentCreditBalance;

            if (!balance.HasValue)
                throw new Exception("Cashier does not have a value for users available credits");

            if (balance >= 0)
            {
                AvailableVolumeToTrade = balance;
                UnpaidTradedVolume = 0;
            }
            else
            {
                AvailableVolumeToTrade = 0;
                UnpaidTradedVolume = -balance;
            }

            AmountDue = _billingCashier.MinimumAmountDueUSD;
            TradingFee = UnpaidTradedVolume / ((decimal)_billingCashier.BpsToChargeInTenthsOfBps * 1000);
        }
        catch (Exception exception)
        {
            GlobalServices.Logger.Error_UI(exception, nameof(SetAccountBalances));
        }
    }

    void SetInfoFromBillingAccount()
    {
        // Throws when the account was not loaded, which Init's catch reports.
        if (_billingAccount is null)
            throw new Exception("In Billing _billing account is null");

        AccountName = _billingAccount.BillingAccountName;
        AccountId = _billingAccount.BillingAccountId;
    }

    void SetInfoFromAffiliates()
    {
        // Null code or referrer fields keep the current display values; the affiliate count and
        // earned total are recomputed on each call.
        if (_affiliates is null) throw new NullReferenceException();

        if (_affiliates.AffiliateCode is not null)
        {
            AffiliateCode = _affiliates.AffiliateCode;
        }

        if (_affiliates.ReferredBy is not null)
        {
            RefferedBy = _affiliates.ReferredBy;
        }

        NumberOfAffiliates = _affiliates.AffiliatedUsers.Count;
        TradeVolumeEarned = _affiliates.AffiliatedUsers.Sum(x => x.TotalCreditsEarned);
    }

    /// <summary>
    /// Builds the Users list: logged-in email first, primary email if different, then other emails
    /// not already listed. With four or fewer in total all are shown; otherwise other emails are
    /// added until the list holds four, then one "+ N others" or "+ 1 other" entry is appended and
    /// the loop stops. Entries are appended to Users rather than replacing it.
    /// </summary>
    void SetEmails()
    {
        if (_billingAccount is null) throw new NullReferenceException();

        List<string> emails = [];

        emails.Add(_billingAccount.AccountUserEmails.LoggedInUserEmail);

        if (!emails.Contains(_billingAccount.AccountUserEmails.PrimaryUserEmail))
        {
            emails.Add(_billingAccount.AccountUserEmails.PrimaryUserEmail);
        }

        var loaded = emails.Count;
        var otherEmails = _billingAccount.AccountUserEmails.OtherUserEmails.Where(x => !emails.Contains(x)).ToList();

        foreach (var email in otherEmails)
        {
            if (emails.Count <= 3 || otherEmails.Count + loaded == 4)
            {
                emails.Add(email);
            }
            else
            {
                if (otherEmails.Count - (3 - loaded) > 1)
                {
                    emails.Add("+ " + (otherEmails.Count - (3 - loaded)) + " others");
                }
                else
                {
                    emails.Add("+ 1 other");
                }

                break;
            }
        }

        Users.AddRange(emails);
    }

    void SetSelectedPeriodDate()
    {
        // Example: with 3m selected the date is three months before now minus one more day; with
        // 1w it is eight days back. An unrecognised period returns early and keeps the previous
        // date.
        DateTime? periodStart = SelectedTradingPeriod switch
        {
            "1w" => DateTime.UtcNow.AddDays(-7),
            "1m" => DateTime.UtcNow.AddMonths(-1),
            "3m" => DateTime.UtcNow.AddMonths(-3),
            _ => null
        };

        if (periodStart is null)
            return;

        SelectedPeriodDate = periodStart.Value.AddDays(-1);
    }

    /// <summary>
    /// Recomputes volume traded, daily average, volume credited and the per-user totals for the
    /// selected period from the cached lists.
    /// </summary>
    void UpdateTotalsForPeriod()
    {
        if (_dailyTallies is null
            || _deposits is null
            || _dailyCreditsByUser is null)
            throw new NullReferenceException();

        var periodUserCreditsUsed = _dailyCreditsByUser.Where(x => x.AsAtDate >= SelectedPeriodDate);

        long? totalTradeVolume = periodUserCreditsUsed?.Sum(x => x.CreditsUsed);

        VolumeTraded = totalTradeVolume;
        // Example: 1w gives an eight-day span, so 800 credits traded show a daily average of 100.
        DailyAverage = VolumeTraded / GetTradingPeriodDays();

        VolumeCredited = 0M;

        foreach (var deposit in _deposits)
        {
            if (deposit.DepositsTime > SelectedPeriodDate)
            {
                VolumeCredited += deposit.CreditsAdded;
            }
        }

        // Each known user is reset to zero first, so users with no entries in the new period show
        // zero rather than older totals.
        foreach (var emailAddress in _creditsByUser.Keys)
        {
            _creditsByUser[emailAddress] = 0;
        }

        foreach (var creditsUsedByUser in _dailyCreditsByUser)
        {
            if (creditsUsedByUser.AsAtDate > SelectedPeriodDate)
            {
                // Emails that appear only in the usage data are added as they are met.
                if (!_creditsByUser.ContainsKey(creditsUsedByUser.Email))
                {
                    _creditsByUser.Add(creditsUsedByUser.Email, 0);
                }

                _creditsByUser[creditsUsedByUser.Email] += creditsUsedByUser.CreditsUsed;
            }
        }

        // Starts at zero, so only a user with positive usage can become HighestUser; on ties the
        // first user enumerated keeps the title.
        var highestTradingUser = 0L;

        foreach (var user in _creditsByUser.Keys)
        {
            if (_creditsByUser[user] > highestTradingUser)
            {
                highestTradingUser = _creditsByUser[user];
                HighestUser = user;
            }
        }
    }

    /// <summary>
    /// Whole days between the period start's date and today's UTC date; for the three fixed periods
    /// this is at least eight, so the division in UpdateTotalsForPeriod does not hit zero.
    /// </summary>
    decimal GetTradingPeriodDays()
    {
        var days = DateTime.UtcNow.Date - SelectedPeriodDate.Date;

        return days.Days;
    }
    
    /// <summary>
    /// Each loader stores one web-service result and throws when it is null, failing Init's
    /// Task.WhenAll; SetIncompletePayments is also reused by the pending-payment timer.
    /// </summary>
    async Task SetBillingAccount()
    {
        _billingAccount = await _billingWebservice.GetBillingAccount() ?? throw new NullReferenceException();
    }
    async Task SetAffiliates()
    {
        _affiliates = await _billingWebservice.GetUserAffiliates() ?? throw new NullReferenceException();
    }
    async Task SetDeposits()
    {
        _deposits = await _billingWebservice.GetPaymentHistory() ?? throw new NullReferenceException();
    }
    async Task SetDailyTallies()
    {
        _dailyTallies = await _billingWebservice.GetRunningTally() ?? throw new NullReferenceException();
    }
    async Task SetDailyCreditsByUser()
    {
        _dailyCreditsByUser = await _billingWebservice.GetDailyCreditsUsedByUser() ?? throw new NullReferenceException();
    }
    async Task SetIncompletePayments()
    {
        _incompletePayments = await _billingWebservice.GetAllIncompletePayments() ?? throw new NullReferenceException();
    }
    /// <summary>
    /// The three chart initialisers delegate to the chart view models so their loading joins the
    /// same WhenAll.
    /// </summary>
    async Task PieChartUsageByUserInit()
    {
        await UsageByUser.Init();
    }
    async Task PieChartUsageByExchngeInit()
    {
        await UsageByExchange.Init();
    }
    async Task CartesianChartTradingVolHistoryInit()
    {
        await TradingVolumeHistory.Init();
    }
    /// <summary>
    /// Removes the cashier callback with the same delegate it was added with, stops the timer if
    /// Init created it, disposes the token source and then the three chart view models.
    /// </summary>
    public void Dispose()
    {
        _billingCashier.SubscribeToAvailableCreditsChanged(SWSubscribeType.Remove, UpdateAvailableCredits);
        _updatePendingPayments?.Dispose();
        _cancellationTokenSource.Dispose();

        TradingVolumeHistory.Dispose();
        UsageByExchange.Dispose();
        UsageByUser.Dispose();
    }
}
