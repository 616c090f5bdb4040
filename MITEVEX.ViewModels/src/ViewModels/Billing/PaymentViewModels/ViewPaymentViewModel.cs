/*
 * Shows one pending crypto payment. The constructor copies the coin, requested amount, address and
 * URL from the payment's status result, and Init then starts two polls on the main thread. A
 * half-second timer counts down to two hours after the status timestamp. A three-second poll
 * refreshes the status from the billing web service, reports partial payments, and moves the
 * parent payment view forward once the payment is paid or not yet confirmed. The copy commands put
 * values on the clipboard, and Dispose stops both polls.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.UIModels;
using MITEVEX.Utilities;
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace MITEVEX.ViewModels.ViewModels.Billing.PaymentViewModels;

public partial class ViewPaymentViewModel : ViewModelBase, IDisposable
{
    private readonly Payment _payment;
    private readonly MainPaymentViewModel _mainPaymentViewModel;
    private readonly IBillingWebservice _billingService;

    /// <summary>
    /// Payment window in seconds: 60 * 60 * 2 = 7200, which is two hours after the status result's
    /// DateTime_UTC.
    /// </summary>
    private const int _alfaCoinsTimeout = 60 * 60 * 2;
    /// <summary>
    /// Fixed at construction from the first status timestamp. UpdateTime, by contrast, computes the
    /// displayed remainder from whatever status result is current.
    /// </summary>
    private readonly DateTime _timeOutDate;
    /// <summary>
    /// Set once the deadline passes, so that later timer ticks leave the zeroed countdown alone.
    /// </summary>
    private bool _timedOut;
    /// <summary>
    /// Set before the awaited navigation, so that status polls arriving during or after it do
    /// nothing.
    /// </summary>
    private bool _nextPageCalled;

    private IDisposable _timerObservable;
    private IDisposable _updateStatusObservable;

    [ObservableProperty]
    public partial int Seconds { get; private set; }
    [ObservableProperty]
    public partial int Minutes { get; private set; }
    [ObservableProperty]
    public partial int Hours { get; private set; }
    [ObservableProperty]
    public partial int Days { get; private set; }
    [ObservableProperty]
    public partial decimal? PaymentAmount { get; private set; }
    [ObservableProperty]
    public partial string? PaymentCoin { get; private set; }
    [ObservableProperty]
    public partial string? Address { get; private set; }
    [ObservableProperty]
    public partial string? Url { get; private set; }
    [ObservableProperty]
    public partial string? AmountRemainingMessage { get; private set; }
    [ObservableProperty]
    public partial decimal? AmountRemaining { get; private set; }
    [ObservableProperty]
    public partial bool PartialyPaid { get; private set; }


    public ViewPaymentViewModel(Payment payment, MainPaymentViewModel mainPaymentViewModel, IBillingWebservice billingService)
    {
        _billingService = billingService;
        _mainPaymentViewModel = mainPaymentViewModel;
        _payment = payment;

        // The deadline cannot be computed without a status timestamp, so construction throws
        // instead of building a view that has no deadline.
        if (_payment.PaymentStatusResult?.DateTime_UTC == null)
            throw new NullReferenceException();
        _timeOutDate = _payment.PaymentStatusResult.DateTime_UTC.Value.AddSeconds(_alfaCoinsTimeout);

        PaymentCoin = _payment.PaymentCoin;
        PaymentAmount = _payment.PaymentStatusResult.CoinRequestedAmount;
        Address = _payment.PaymentStatusResult.Address;
        Url = _payment.PaymentStatusResult.Url;
    }

    public async Task Init()
    {
        if (_payment.PaymentStatusResult == null)
            throw new NullReferenceException();

        // Each update runs once up front, so values appear before the first interval tick. Do does
        // not wait for the async lambda, so a slow update can overlap the next tick.
        await UpdateTime();
        _timerObservable = Observable.Interval(TimeSpan.FromMilliseconds(500))
            .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
            .Do(async _ => { await UpdateTime(); })
            .Subscribe();

        await UpdateStatus();
        _updateStatusObservable = Observable.Interval(TimeSpan.FromMilliseconds(3000))
            .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
            .Do(async _ => { await UpdateStatus(); })
            .Subscribe();
    }

    private async Task UpdateStatus()
    {
        try
        {
            if (_nextPageCalled)// Otherwise polling can extend onto next and it will call navigate twice.
                return;

            // Without a transaction id there is nothing to query, and the poll does nothing.
            if (_payment.AlfaCoinsTransactionId == null)
                return;

            // The fresh result replaces the stored one, so UpdateTime and later polls read its
            // timestamp and amounts.
            _payment.PaymentStatusResult = await _billingService.GetPaymentStatus(_payment.AlfaCoinsTransactionId);

            if (_payment.PaymentStatusResult == null)
                return;
            switch (_payment.PaymentStatusResult.PaymentStatus)
            {
                // Paid and NotConfirmed both finish this page. The flag is checked again because
                // the await above lets another poll run first.
                case WebService.Models.PaymentStatus.Paid:
                case WebService.Models.PaymentStatus.NotConfirmed:
                    if (_nextPageCalled)
                        return;
                    _nextPageCalled = true;
                    await _mainPaymentViewModel.NavigateNext();
                    break;
                case WebService.Models.PaymentStatus.PartiallyPaid:
                    // Missing amounts are shown as zero. For example, received 0.5 of a requested
                    // 1.2 gives "0.5 of 1.2 paid." with the coin name inserted before "paid",
                    // after display rounding.
                    AmountRemainingMessage = NumberUtils.ToNiceNumber(NumberUtils.RoundDecimalForDisplay(_payment.PaymentStatusResult.CoinReceivedAmount.GetValueOrDefault())) + " of " + NumberUtils.ToNiceNumber(NumberUtils.RoundDecimalForDisplay(_payment.PaymentStatusResult.CoinRequestedAmount.GetValueOrDefault())) + " " + PaymentCoin + " paid.";
                    // If either amount is null, the lifted subtraction makes AmountRemaining null,
                    // and CopyAmountRemaining then copies nothing.
                    AmountRemaining = _payment.PaymentStatusResult.CoinRequestedAmount - _payment.PaymentStatusResult.CoinReceivedAmount;
                    PartialyPaid = true;
                    break;
            }
        }
        catch (Exception ex) { await GlobalServices.Logger.Error(ex, nameof(UpdateStatus)); }
    }

    private async Task UpdateTime()
    {
        try
        {
            if (_timedOut)
                return;

            // This throw is caught and logged below, so that tick skips the countdown.
            if (_payment.PaymentStatusResult == null)
                throw new NullReferenceException();

            if (_payment.PaymentStatusResult.DateTime_UTC == null)
                return;

            // TimeSpan splits the remainder into parts. For example, 1 hour 59 minutes 30 seconds
            // left gives Days 0, Hours 1, Minutes 59 and Seconds 30. Once past the deadline the
            // parts turn negative, and the check below resets them to zero in the same call.
            var remainingTime = _payment.PaymentStatusResult.DateTime_UTC.Value.AddSeconds(_alfaCoinsTimeout) - DateTime.UtcNow;
            Seconds = remainingTime.Seconds;
            Minutes = remainingTime.Minutes;
            Hours = remainingTime.Hours;
            Days = remainingTime.Days;

            if (_timeOutDate < DateTime.UtcNow)
            {
                _timedOut = true;
                Seconds = 0;
                Minutes = 0;
                Hours = 0;
                Days = 0;
                return;
            }
        }
        catch (Exception ex) { await GlobalServices.Logger.Error(ex, nameof(UpdateTime)); }
    }

    [RelayCommand]
    private async Task CopyAddress()
    {
        try
        {
            if (Address != null)
                await CopyToClipboard(Address);
        }
        catch (Exception ex) { await GlobalServices.Logger.Error(ex, nameof(CopyAddress)); }
    }

    [RelayCommand]
    private async Task CopyAmount()
    {
        try
        {
            if (PaymentAmount != null)
                await CopyToClipboard(PaymentAmount.Value.ToString());
        }
        catch (Exception ex) { await GlobalServices.Logger.Error(ex, nameof(CopyAmount)); }
    }

    [RelayCommand]
    private async Task CopyAmountRemaining()
    {
        try
        {
            if (AmountRemaining != null)
                await CopyToClipboard(AmountRemaining.Value.ToString());
        }
        catch (Exception ex) { await GlobalServices.Logger.Error(ex, nameof(CopyAmountRemaining)); }
    }

    private async Task CopyToClipboard(string copyText)
    {
        // If no clipboard service is registered, the copy does nothing.
        var service = GetService<IClipboardService>();

        if (service != null)
            await service.SetTextAsync(copyText ?? "");
    }

    /// <summary>
    /// The null-conditional calls let Dispose run even when Init never created the subscriptions.
    /// </summary>
    public void Dispose()
    {
        _timerObservable?.Dispose();
        _updateStatusObservable?.Dispose();
    }
}
