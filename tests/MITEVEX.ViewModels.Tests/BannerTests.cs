using MITEVEX.Engine.Exchanges;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Enums;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.ViewModels.ViewModels.Banner;
using MITEVEX.ViewModels.ViewModels.Banner.BannerItemViewModels;

namespace MITEVEX.ViewModels.Tests;

/// <summary>
/// The banner above the main window shows its most urgent visible message.
/// </summary>
public class BannerTests
{
    [Fact]
    public async Task AnUnpaidBlockedAccountGetsAPaymentReminderThatCannotBeClosed()
    {
        await using var desk = await Desk.StartAsync();
        await desk.SignIn("ada@example.com");
        var cashier = desk.Get<MITEVEX.Engine.Billing.Cashier>();
        var banner = new BannerViewModel();
        var reminder = new PaymentReminderBannerViewModel(cashier, desk.Get<IBillingWebservice>(), desk.Get<ICredentials>());
        var update = new UpdateAvailableBannerViewModel(desk.Get<IAppUpdater>(), Stub<IExecutionAlgoManager>.Create());
        banner.RegisterItem(update);
        banner.RegisterItem(reminder);

        // The stand-in's account is unpaid: nothing due yet, but the billing account is blocked.
        await cashier.UpdateMinAmountDue();
        await Desk.Until(() => banner.CurrentBannerMessage == reminder);

        Assert.Equal(BannerPriority.High, reminder.Priority);
        Assert.Equal(-1, reminder.MessageSeverity);
        Assert.False(reminder.ShowCloseButton);

        // A newer version outranks nothing here; closing the update notice leaves the reminder up.
        update.IsVisible = true;
        Assert.Same(reminder, banner.CurrentBannerMessage);
        update.CloseCommand.Execute(null);
        Assert.False(update.IsVisible);
        Assert.Same(reminder, banner.CurrentBannerMessage);
    }

    [Fact]
    public async Task AnIPBanShowsInTheBannerUntilTheExchangeStopsReportingIt()
    {
        await using var desk = await Desk.StartAsync();
        var banner = new BannerViewModel();
        var rateLimits = new RateLimitBannerViewModel(desk.Get<IRateLimitMonitor>());
        banner.RegisterItem(rateLimits);
        Assert.Null(banner.CurrentBannerMessage);

        // An exchange's sync context reports the ban to the engine's rate limit monitor.
        var bannedUntil = DateTime.UtcNow.AddMinutes(30);
        desk.Get<RateLimitMonitor>().IPBanned(new IPBannedDTO { ExchangeName = MITEVEX.WebService.Models.ExchangeName.Bybit, BannedUntilUTC = bannedUntil });
        await Desk.Until(() => banner.CurrentBannerMessage == rateLimits);

        Assert.StartsWith("IP Ban - ", rateLimits.MainText);
        Assert.Equal($"Banned until {bannedUntil} UTC.", rateLimits.SubText);
        Assert.Equal([MITEVEX.WebService.Models.ExchangeName.Bybit], rateLimits.AffectedExchanges);
        Assert.False(rateLimits.ShowCloseButton);

        // With no further report for 20 seconds the ban is taken as over and the banner clears.
        await Desk.Until(() => banner.CurrentBannerMessage is null, seconds: 40);
        Assert.Empty(rateLimits.AffectedExchanges);
    }
}
