/*
 * Lets the user choose how much to pay before a payment address is created. The constructor reads
 * the minimum amount due from the cashier into the shared Payment, picks a minimum and step size
 * by coin, and pre-fills PaymentAmount. CreatePaymentAddress then writes the chosen amount back to
 * the Payment and asks MainPaymentViewModel to move to the next page, which happens once.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.UIModels;
using MITEVEX.Utilities;

namespace MITEVEX.ViewModels.ViewModels.Billing.PaymentViewModels;

public partial class CreatePaymentViewModel : ViewModelBase
{
    [ObservableProperty] public partial decimal PaymentAmount { get; set; }

    [ObservableProperty] public partial string PaymentCoin { get; private set; }
    [ObservableProperty] public partial decimal? AmountDue { get; private set; }
    [ObservableProperty] public partial string PaymentCurrency { get; private set; } = "USD";

    [ObservableProperty] public partial decimal MinPaymentAmount { get; private set; }
    [ObservableProperty] public partial decimal PaymentIncrementSize { get; private set; }


    private readonly Payment _payment;
    private readonly MainPaymentViewModel _mainPaymentViewModel;


    private bool _nextPageAlreadyCalled;

    public CreatePaymentViewModel(Payment payment, MainPaymentViewModel mainPaymentViewModel,
        IBillingCashier billingCashier)
    {
        _payment = payment;
        PaymentCoin = _payment.PaymentCoin;
        // A missing MinimumAmountDueUSD aborts construction with an exception.
        _payment.AmountDue =
            billingCashier.MinimumAmountDueUSD ??
            throw new Exception( "Billing service does not " +
                                 "contain a value for MinimumAmountDueUSD" );
        AmountDue = _payment.AmountDue;
        _mainPaymentViewModel = mainPaymentViewModel;

        // LTC allows amounts from 1 in steps of 0.0001. Every other coin starts at 100 and moves
        // in whole steps.
        if (PaymentCoin == "LTC")
        {
            MinPaymentAmount = 1.0M;
            PaymentIncrementSize = 0.0001M;
        }
        else
        {
            MinPaymentAmount = 100;
            PaymentIncrementSize = 1.0M;
        }

        // AmountDue is rounded to a whole number with halves away from zero, then raised to the
        // minimum. For example, 12.5 becomes 13, which stays 13 for LTC but is raised to 100 for
        // other coins.
        PaymentAmount = AmountDue == null
            ? MinPaymentAmount
            : Math.Max( MinPaymentAmount,
                Math.Round( AmountDue.Value,
                    0,
                    MidpointRounding.AwayFromZero ) );
    }


    [RelayCommand]
    private async Task CreatePaymentAddress()
    {
        try
        {
            // The flag is set only after NavigateNext returns, so a navigation that throws can be
            // retried, while a completed one makes later calls do nothing.
            if (!_nextPageAlreadyCalled)
            {
                // A too-small amount is reset to the minimum without navigating, so the user must
                // invoke the command again to continue.
                if (PaymentAmount < MinPaymentAmount)
                {
                    PaymentAmount = MinPaymentAmount;
                    return;
                }

                _payment.PaymentAmount = PaymentAmount;
                await _mainPaymentViewModel.NavigateNext();
                _nextPageAlreadyCalled = true;
            }
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error( ex, "CreatePaymentAddress" );
        }
    }

    [RelayCommand]
    private async Task CopyAmountDue()
    {
        try
        {
            if (AmountDue == null)
                return;
            // Uses the same rounding as the constructor, but the comparison uses the unrounded
            // value. For other coins, 99.6 is below 100 and gives 100, while 150.4 gives 150.
            if (AmountDue >= MinPaymentAmount)
                PaymentAmount = Math.Round( AmountDue.Value,
                    0,
                    MidpointRounding.AwayFromZero );
            else
                PaymentAmount = MinPaymentAmount;
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error( ex, "CopyAmountDue" );
        }
    }
}
