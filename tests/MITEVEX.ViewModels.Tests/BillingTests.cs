using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Engine.Billing;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.ViewModels.Billing;
using MITEVEX.ViewModels.ViewModels.Billing.PaymentViewModels;
using MITEVEX.ViewModels.ViewModels.PremiumButton;

namespace MITEVEX.ViewModels.Tests;

/// <summary>
/// What the premium button shows a signed-in user who has not paid: the trial volume left, then
/// "used up" once the credits are gone; nothing once the billing policy is acknowledged. And the
/// billing screen, loaded from the service for that user, and a payment made from it.
/// </summary>
public class BillingTests
{
    [Fact]
    public async Task ThePremiumButtonShowsAnUnpaidUsersTrialVolume()
    {
        await using var desk = await Desk.StartAsync();
        await desk.SignIn("ada@example.com");
        var cashier = desk.Get<Cashier>();
        using var button = new PremiumButtonViewModel();
        Assert.False(button.IsGuest);

        // The stand-in answers an unpaid account: no credits left.
        await cashier.UpdateAvailableCredits();
        // IsGuestOrTrial follows the flags on the thread that set them: wait for it too.
        await Desk.Until(() => button.TrialVolumeExpired && button.IsGuestOrTrial);
        Assert.Equal("$0", button.TrialVolume);
        Assert.False(button.HasTrialVolume);

        desk.SignInState.SetBilling("ada@example.com", credits: 1500, billingAccountBlocked: true);
        await cashier.UpdateAvailableCredits();
        await Desk.Until(() => button.HasTrialVolume);
        Assert.Equal($"${1500:N0}", button.TrialVolume);
        Assert.False(button.TrialVolumeExpired);

        // Once the user acknowledges the billing policy, the trial banner goes.
        await button.BillingPolicyUnderstoodCommand.ExecuteAsync(null);
        await Desk.Until(() => !button.HasTrialVolume && !button.TrialVolumeExpired && !button.IsGuestOrTrial);
    }

    [Fact]
    public async Task TheBillingScreenLoadsTheUnpaidAccountFromTheService()
    {
        await using var desk = await Desk.StartAsync();
        await desk.SignIn("ada@example.com");
        // As the program opens User › Billing Account, with the window's overlay registered for it.
        using var billing = new BillingViewModel(desk.Get<IBillingCashier>(), desk.Get<IBillingWebservice>());
        ((IServiceTarget)billing).RegisterService(typeof(IOverlayDialogService), desk.Dialogs);

        // The affiliates are shown only once every billing call has answered.
        await Desk.Until(() => billing.NumberOfAffiliates == 0);
        Assert.Equal("ada@example.com", billing.AccountName);
        Assert.Equal(["ada@example.com"], billing.Users);
        // No payments made or waiting, no volume credited or traded.
        Assert.Equal(0m, billing.PendingPayments);
        Assert.Equal<(decimal?, decimal?)>((0m, 0m), (billing.VolumeCredited, billing.VolumeTraded));
        Assert.False(billing.CancellationToken.IsCancellationRequested);
        Assert.DoesNotContain(desk.Dialogs.Shown, d => (d.Content as TextMessageViewModel)?.TextMessage == "Could not load billing");
    }

    [Fact]
    public async Task APaymentRequestStillWaitingStaysOnItsPaymentPage()
    {
        await using var desk = await Desk.StartAsync();
        await desk.SignIn("ada@example.com");
        await desk.Get<Cashier>().UpdateMinAmountDue();
        using var billing = new BillingViewModel(desk.Get<IBillingCashier>(), desk.Get<IBillingWebservice>());
        ((IServiceTarget)billing).RegisterService(typeof(IOverlayDialogService), desk.Dialogs);
        await Desk.Until(() => billing.NumberOfAffiliates == 0);

        // Make Payment opens the payment window, which the user leaves open; its overlays show in it.
        desk.Dialogs.Answer = _ => Task.FromResult<DialogResult?>(null);
        billing.MakePaymentCommand.Execute(null);
        await Desk.Until(() => desk.Dialogs.Shown.Any(d => d.Content is MainPaymentViewModel));
        var window = desk.Dialogs.Shown.Single(d => d.Content is MainPaymentViewModel);
        var payment = (MainPaymentViewModel)window.Content;
        ((IServiceTarget)payment).RegisterService(typeof(IOverlayDialogService), desk.Dialogs);
        await Desk.Until(() => payment.CurrentViewModel is SelectPaymentCurrencyViewModel);
        await ((SelectPaymentCurrencyViewModel)payment.CurrentViewModel!).SelectPaymentCoinCommand.ExecuteAsync("USDT");
        ((CreatePaymentViewModel)payment.CurrentViewModel!).CreatePaymentAddressCommand.Execute(null);

        // The stand-in keeps the request waiting: the page polls it as it opens and every 3 s, and stays.
        await Desk.Until(() => payment.CurrentViewModel is ViewPaymentViewModel);
        var page = payment.CurrentViewModel;
        await Task.Delay(4000);
        Assert.Same(page, payment.CurrentViewModel);
        Assert.Equal("One Time USDT Payment Address", payment.Title);
        window.Close(DialogResult.Cancel);
    }

    [Fact]
    public async Task APaymentAddressCountsDownTheTwoHoursItIsValidFor()
    {
        await using var desk = await Desk.StartAsync();
        await desk.SignIn("ada@example.com");
        var cashier = desk.Get<Cashier>();
        await cashier.UpdateMinAmountDue();
        // As Make Payment opens the payment window for the amount due, with the window's overlay.
        using var payment = new MainPaymentViewModel(new Payment(null, null, cashier.MinimumAmountDueUSD, null, null), desk.Get<IBillingWebservice>(), cashier);
        ((IServiceTarget)payment).RegisterService(typeof(IOverlayDialogService), desk.Dialogs);
        await Desk.Until(() => payment.CurrentViewModel is SelectPaymentCurrencyViewModel);
        await ((SelectPaymentCurrencyViewModel)payment.CurrentViewModel!).SelectPaymentCoinCommand.ExecuteAsync("USDT");
        ((CreatePaymentViewModel)payment.CurrentViewModel!).CreatePaymentAddressCommand.Execute(null);

        // Each tick sets the seconds, minutes, hours and days in that order.
        await Desk.Until(() => payment.CurrentViewModel is ViewPaymentViewModel { Hours: > 0 });
        var page = (ViewPaymentViewModel)payment.CurrentViewModel!;
        Assert.Equal((0, 1), (page.Days, page.Hours));
    }
}
