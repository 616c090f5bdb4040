/*
 * Runs the servers page over ServerManager's two servers after signing in, checks the order of the
 * cards, and stops Frankfurt by answering its confirmation with Yes.
 */
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.ViewModels.Servers;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.Tests;

/// <summary>
/// The servers page lists the user's trading servers, newest first, and stops one after the user
/// confirms.
/// </summary>
public class ServersTests
{
    [Fact]
    public async Task TheUsersServersAreListedNewestFirstAndOneIsStopped()
    {
        await using var desk = await Desk.StartAsync();
        await desk.SignIn("ada@example.com");
        var manager = new ServerManager();
        using var page = new ServersViewModel(manager, desk.Get<ICredentialsManager>(), Stub<INewDelhiStatusClient>.Create(), desk.Get<ISubWay>(),
            dialogs: desk.Dialogs);

        page.Start();
        page.SetMonitoringVisible(true);
        await Desk.Until(() => page.Servers.Count == 2);

        // Frankfurt comes first because it was created after Tokyo, and the add card stays last,
        // after the server cards.
        Assert.Equal(["Frankfurt", "Tokyo"], page.Cards.OfType<ServerCardViewModel>().Select(x => x.Server.Name));
        Assert.Same(page.AddCard, page.Cards.Last());

        var frankfurt = page.Servers.Single(x => x.Server.Name == "Frankfurt");
        Assert.True(frankfurt.CanStop);
        // Every dialog from here on is answered Yes, which confirms the stop.
        desk.Dialogs.Answer = _ => Task.FromResult<DialogResult?>(DialogResult.Yes);
        await frankfurt.StopCommand.ExecuteAsync(null);
        await Desk.Until(() => frankfurt.Server.InstanceState == NewDelhiInstanceState.Stopped);

        // Exactly one dialog was shown, the stop confirmation.
        Assert.Equal("Stop server", Assert.Single(desk.Dialogs.Shown).Title);
        Assert.True(frankfurt.CanStart);
        // Tokyo is still running, so stopping changed only the chosen server.
        Assert.Equal(NewDelhiInstanceState.Running, page.Servers.Single(x => x.Server.Name == "Tokyo").Server.InstanceState);
    }
}
