/*
 * Shows the on-chain confirmation progress of a submitted payment and polls the billing web
 * service until disposed. The constructor builds one DepositTransactionViewModel per transaction
 * ID already in the payment's status result. It then starts a three-second timer that runs
 * UpdateStatus on the main thread scheduler. Each update replaces the payment's status result,
 * switches the messages once the status is Completed and copies fresh confirmation counts into the
 * existing rows. Dispose must be called to stop the timer.
 */
using System.Reactive.Linq;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.UIModels;
using MITEVEX.Utilities;

namespace MITEVEX.ViewModels.ViewModels.Billing.PaymentViewModels;

public partial class ConfirmPaymentViewModel : ViewModelBase, IDisposable
{
    [ObservableProperty] public partial bool IsPaymentComplete { get; private set; }

    [ObservableProperty] public partial string AwaitingConfirmationMessage { get; private set; } = "Your payment has been noticed. You are free to " +
                                                                       "close this page, your account balance will " +
                                                                       "be updated once your payment has been confirmed";

    [ObservableProperty] public partial string PaymentCompleteMessage { get; private set; } = "Waiting for on chain confirmation";

    private readonly Payment _payment;
    private readonly IBillingWebservice _billingWebService;
    private readonly IDisposable _updateStatusObservable;

    private readonly MainPaymentViewModel _mainPaymentViewModel;

    public ObservableCollection<DepositTransactionViewModel> DepositTransactions { get; private set; } = new();

    [ObservableProperty] public partial int RequiredConfirmations { get; private set; }

    public ConfirmPaymentViewModel(Payment payment, IBillingWebservice billingWebService, MainPaymentViewModel mainPaymentViewModel)
    {
        _payment = payment;
        _billingWebService = billingWebService;
        _mainPaymentViewModel = mainPaymentViewModel;

        var paymentStatusResult = _payment.PaymentStatusResult;
        // A payment without a status result or transaction list is rejected here, before the timer
        // starts, so a failed construction leaves no polling behind.
        if (paymentStatusResult?.TxIDs == null)
            throw new NullReferenceException();
        RequiredConfirmations = paymentStatusResult.RequiredConfirmations;
        foreach (var deposit in paymentStatusResult.TxIDs)
        {
            // A missing confirmation count is shown as 0.
            var depositTransactionViewModel = new
                DepositTransactionViewModel( deposit.Key, deposit.Value.TransactionConfirmations ?? 0, RequiredConfirmations);
            DepositTransactions.Add( depositTransactionViewModel );
        }

        // Do starts the async lambda without awaiting it, so a tick does not wait for the previous
        // UpdateStatus to finish.
        _updateStatusObservable = Observable
            .Interval( TimeSpan.FromMilliseconds( 3000 ) )
            .ObserveOn( ReactiveUI.RxApp.MainThreadScheduler )
            .Do( async (_) => await UpdateStatus() )
            .Subscribe();
    }

    [RelayCommand]
    private async Task ClosePayment()
    {
        try
        {
            // Failures from closing are logged rather than thrown out of the command.
            _mainPaymentViewModel.ClosePayments();
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error( ex, "ClosePayment" );
        }
    }

    private async Task UpdateStatus()
    {
        try
        {
            // Without a transaction ID there is nothing to query, so this tick does nothing.
            if (_payment.AlfaCoinsTransactionId == null)
                return;

            _payment.PaymentStatusResult = await _billingWebService
                .GetPaymentStatus( _payment.AlfaCoinsTransactionId );
            // Completion does not stop the timer, so polling continues until Dispose and later
            // ticks set the same values again.
            if (_payment.PaymentStatusResult.PaymentStatus == WebService.Models.PaymentStatus.Completed)
            {
                AwaitingConfirmationMessage = "Your payment was successful";
                PaymentCompleteMessage = "Your account balance has been updated";
                _payment.PaymentCoin = null;
                IsPaymentComplete = true;
            }

            // Only rows created in the constructor are updated, and transaction IDs that first
            // appear in later results get no row. Any exception from a lookup is caught and logged
            // below, ending this tick's update.
            if (_payment.PaymentStatusResult.TxIDs == null)
                return;

            foreach (var depositTransaction in DepositTransactions)
            {
                depositTransaction.NumConfirmations = _payment.PaymentStatusResult.TxIDs[depositTransaction.TransactionID]
                    .TransactionConfirmations ?? 0;
            }
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error( ex, "UpdateStatus" );
        }
    }

    public void Dispose()
    {
        // Stops the polling timer so that no further ticks are scheduled.
        _updateStatusObservable?.Dispose();
    }
}
