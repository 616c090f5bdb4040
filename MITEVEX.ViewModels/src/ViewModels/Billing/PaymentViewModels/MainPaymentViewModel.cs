/*
 * Drives a multi-step payment flow by reading the shared Payment object and swapping
 * CurrentViewModel and Title to match the stage it has reached. Each child view model receives
 * this instance and the same Payment, fills in fields, and calls NavigateNext again, so every call
 * works out the stage from scratch. Reaching the view stage may first create a payment request
 * through the billing web service. Navigation failures are logged and reported through an overlay
 * or window dialog, then the exposed CancellationToken is cancelled.
 */
using System.Reactive.Concurrency;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.UIModels;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.Billing.PaymentViewModels;
public partial class MainPaymentViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Mutable state shared with every child view model; which of its fields are null decides the
    /// stage NavigateNext shows.
    /// </summary>
    private readonly Payment _payment;
    private readonly IBillingWebservice _billingWebService;
    private readonly IBillingCashier _billingCashier;
    /// <summary>
    /// Only the confirm and view stages' view models are kept, so that Dispose can release them.
    /// </summary>
    private ConfirmPaymentViewModel? _confirmPaymentViewModel;
    private ViewPaymentViewModel? _viewPaymentViewModel;

    [ObservableProperty] public partial string? AlfaCoinsUrl { get; private set; } = "https://www.alfacoins.com/";
    [ObservableProperty] public partial ViewModelBase? CurrentViewModel { get; private set; }
    [ObservableProperty] public partial string? Title { get; private set; }
    /// <summary>
    /// Comes from _cancellationTokenSource and is cancelled by ClosePayments, Dispose, or a failed
    /// navigation.
    /// </summary>
    public readonly CancellationToken CancellationToken;

    private readonly CancellationTokenSource _cancellationTokenSource = new();

    public MainPaymentViewModel(Payment payment, IBillingWebservice billingWebService, IBillingCashier billingCashier)
    {
        _payment = payment;
        _billingWebService = billingWebService;
        _billingCashier = billingCashier;
        CancellationToken = _cancellationTokenSource.Token;
        // A constructor cannot await, so the first navigation is queued on the ReactiveUI
        // main-thread scheduler and runs after construction returns.
        RxApp.MainThreadScheduler.Schedule(async () => await NavigateNext());
    }

    public async Task NavigateNext()
    {
        try
        {
            PaymentStage paymentStage = GetPaymentStage();
            switch (paymentStage)
            {
                case PaymentStage.SelectCurrency:
                    MoveToSelectPaymentCurrency();
                    break;
                case PaymentStage.SelectPaymentAmount:
                    MoveToCreatePayment();
                    break;
                case PaymentStage.ViewPayment:
                    await MoveToViewPayment();
                    break;
                case PaymentStage.ConfirmPayment:
                    MoveToConfirmPayment();
                    break;
                default:
                    // An unlisted stage becomes an exception so that it goes through the same
                    // reporting path as any other failure.
                    throw new Exception($"Could not navigate to next payment stage due to unknown payment stage: {paymentStage}");
            }
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e);
            // If no overlay service appears within the wait, or showing the message throws, a
            // window dialog is shown instead.
            try
            {
                IOverlayDialogService overlayDialogService = await WaitForOverlayDialog();
                _ = await overlayDialogService.ShowMessage("Error Occured", "Could not continue payment")!;
            }
            catch
            {
                _ = await DesktopServices.WindowDialogService.ShowDialog("Error Occured", "Could not create payment", "OK");
            }
            finally
            {
                // Runs whether or not a dialog could be shown, signalling through
                // CancellationToken that the flow has ended.
                await _cancellationTokenSource.CancelAsync();
            }
        }
    }

    /// <summary>
    /// Checks fields in flow order, so the first missing one decides. For example, coin "USDT" with
    /// a null amount gives SelectPaymentAmount. Coin and amount set with status confirming gives
    /// ConfirmPayment. Any other status returns ViewPayment.
    /// </summary>
    private PaymentStage GetPaymentStage()
    {
        if (_payment.PaymentCoin is null)
            return PaymentStage.SelectCurrency;
        else if (_payment.PaymentAmount is null)
            return PaymentStage.SelectPaymentAmount;
        else if (_payment.PaymentStatusResult is null)
            return PaymentStage.ViewPayment;
        else if (_payment.PaymentStatusResult.PaymentStatus is PaymentStatus.confirming or PaymentStatus.paid)
            return PaymentStage.ConfirmPayment;
        else
            return PaymentStage.ViewPayment;
    }

    private void MoveToSelectPaymentCurrency()
    {
        SelectPaymentCurrencyViewModel selectPaymentCurrencyViewModel = new(_payment, this);
        CurrentViewModel = selectPaymentCurrencyViewModel;
        Title = "Select Payment Currency";
    }

    private void MoveToCreatePayment()
    {
        CreatePaymentViewModel createPaymentViewModel = new(_payment, this, _billingCashier);
        CurrentViewModel = createPaymentViewModel;
        Title = $"Make {_payment.PaymentCoin} Payment";
    }

    private async Task MoveToViewPayment()
    {
        // These checks repeat GetPaymentStage's conditions so that an incomplete Payment fails
        // with a specific message instead of a null dereference on PaymentAmount.Value.
        if (_payment.PaymentCoin is null)
            throw new Exception("Could not move to view payment as _payment.PaymentCoin is null");
        else if (_payment.PaymentAmount is null)
            throw new Exception("Could not move to view payment as _payment.PaymentAmount is null");

        Title = $"One Time {_payment.PaymentCoin} Payment Address";

        // A payment request is created only while no status exists; afterwards the stored
        // transaction is shown again.
        if (_payment.PaymentStatusResult is null)
        {
            // Maps the earlier chosen coin code to the currency identifier passed to
            // CreatePaymentRequest; any other code falls back to "USD".
            string oneTimeAddressCurrency = _payment.PaymentCoin switch
            {
                "USDT" => "tethererc20",
                "USDC" => "usdcoin",
                "LTC" => "litecointestnet",
                _ => "USD"
            };
            LoadingDialogViewModel? makePaymentRequestLoader = LoadingDialogViewModel.ShowLoading(await WaitForOverlayDialog());
            PaymentRequestResult newOneTimeAddress = await _billingWebService.CreatePaymentRequest(oneTimeAddressCurrency, _payment.PaymentAmount.Value);
            // The returned Id is stored before the status lookup, which uses it. The non-null
            // status that results makes later calls skip this block.
            _payment.AlfaCoinsTransactionId = newOneTimeAddress.Id;
            _payment.PaymentStatusResult = await _billingWebService.GetPaymentStatus(_payment.AlfaCoinsTransactionId);
            await makePaymentRequestLoader.Hide();
        }

        // Set as current before Init, so the view is in place while the loading overlay covers its
        // initialisation.
        _viewPaymentViewModel = new(_payment, this, _billingWebService);
        CurrentViewModel = _viewPaymentViewModel;
        LoadingDialogViewModel? viewPaymentInitloader = LoadingDialogViewModel.ShowLoading(await WaitForOverlayDialog());
        await _viewPaymentViewModel.Init();
        await viewPaymentInitloader.Hide();
    }

    /// <summary>
    /// Polls GetService every 100 ms for about two seconds, roughly 20 attempts, because the
    /// overlay service may not be registered yet. Throws if it never appears.
    /// </summary>
    private async Task<IOverlayDialogService> WaitForOverlayDialog()
    {
        DateTime expiry = DateTime.UtcNow.AddSeconds(2);
        IOverlayDialogService? continuePaymentRequestOverlay;
        do
        {
            continuePaymentRequestOverlay = GetService<IOverlayDialogService>();
            if (continuePaymentRequestOverlay is null)
                await Task.Delay(100);
        } while (continuePaymentRequestOverlay is null && DateTime.UtcNow <= expiry);

        if (continuePaymentRequestOverlay is null)
            throw new Exception("Could not get IOverlayDialogService in MainPaymentViewModel");

        return continuePaymentRequestOverlay;
    }

    private void MoveToConfirmPayment()
    {
        _confirmPaymentViewModel = new(_payment, _billingWebService, this);
        CurrentViewModel = _confirmPaymentViewModel;
        Title = "Payment Confirmation";
    }

    /// <summary>
    /// Cancels without disposing, leaving disposal of the source to Dispose.
    /// </summary>
    public void ClosePayments()
    {
        _cancellationTokenSource.Cancel();
    }

    public void Dispose()
    {
        // Child view models are disposed first; the token is cancelled before its source is
        // disposed.
        _viewPaymentViewModel?.Dispose();
        _confirmPaymentViewModel?.Dispose();
        _cancellationTokenSource.Cancel();
        _cancellationTokenSource.Dispose();
    }

    /// <summary>
    /// Member order mirrors the sequence of checks in GetPaymentStage.
    /// </summary>
    private enum PaymentStage
    {
        SelectCurrency,
        SelectPaymentAmount,
        ViewPayment,
        ConfirmPayment
    }
}
