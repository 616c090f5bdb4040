using Microsoft.Extensions.Logging.Abstractions;
using MITEVEX.Models.UtilitiesModels;
using Velopack;

namespace BriveZa.Tests;

public class AppUpdaterTests
{
    [Fact]
    public async Task An_update_whose_feed_check_throws_goes_back_to_Idle_so_later_checks_publish_again()
    {
        // As Program.Main does first. This app is not installed, so the feed check throws, as it does
        // when the network drops.
        VelopackApp.Build().Run();
        var updater = new AppUpdater(null!, NullLogger.Instance);
        AppUpdaterState? last = null;
        using var subscription = updater.AppUpdaterState.Subscribe(state => last = state);

        await Assert.ThrowsAnyAsync<Exception>(() => updater.Update());

        Assert.Equal(AppUpdaterStateEnum.Idle, last!.State);
    }
}
