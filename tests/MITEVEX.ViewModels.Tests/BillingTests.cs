using MITEVEX.Engine.Billing;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.ViewModels.PremiumButton;

namespace MITEVEX.ViewModels.Tests;

/// <summary>
/// What the premium button shows a signed-in user who has not paid: the trial volume left, then
/// "used up" once the credits are gone; nothing once the billing policy is acknowledged.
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
        await Desk.Until(() => button.TrialVolumeExpired);
        Assert.Equal("$0", button.TrialVolume);
        Assert.False(button.HasTrialVolume);
        Assert.True(button.IsGuestOrTrial);

        desk.SignInState.SetBilling("ada@example.com", credits: 1500, billingAccountBlocked: true);
        await cashier.UpdateAvailableCredits();
        await Desk.Until(() => button.HasTrialVolume);
        Assert.Equal($"${1500:N0}", button.TrialVolume);
        Assert.False(button.TrialVolumeExpired);

        // Once the user acknowledges the billing policy, the trial banner goes.
        await button.BillingPolicyUnderstoodCommand.ExecuteAsync(null);
        await Desk.Until(() => !button.HasTrialVolume && !button.TrialVolumeExpired);
        Assert.False(button.IsGuestOrTrial);
    }
}
