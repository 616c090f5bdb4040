/*
 * Lists the coins a payment can be made in: two always, and a third only in debug builds. Choosing
 * one writes its code onto the shared Payment and asks the parent to navigate again. Because
 * PaymentCoin is then no longer null, the parent advances to the amount stage. Failures are
 * logged, not rethrown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.UIModels;
using MITEVEX.Utilities;
using System.Collections.ObjectModel;

namespace MITEVEX.ViewModels.ViewModels.Billing.PaymentViewModels;
public partial class SelectPaymentCurrencyViewModel : ViewModelBase
{
    private readonly MainPaymentViewModel _mainPaymentViewModel;
    private readonly Payment _payment;
    public ObservableCollection<PaymentCoin> PaymentCoins { get; } = [];

    public SelectPaymentCurrencyViewModel(Payment payment, MainPaymentViewModel mainPaymentViewModel)
    {
        _payment = payment;
        PaymentCoins.Add(new("USDT", "USD Tether - ERC20"));
        PaymentCoins.Add(new("USDC", "USD Coin - ERC20"));
        // Adds the testnet coin only in debug builds, so release builds offer just the two ERC20
        // coins.
        if (BuildConfigStatics.IsDebug)
            PaymentCoins.Add(new("LTC", "Litecoin Testnet"));
        _mainPaymentViewModel = mainPaymentViewModel;
    }

    [RelayCommand]
    private async Task SelectPaymentCoin(string paymentCoin)
    {
        try
        {
            _payment.PaymentCoin = paymentCoin;
            await _mainPaymentViewModel.NavigateNext();
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e);
        }
    }
}
