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
    /// <summary>
    /// The user's servers as the management service keeps them.
    /// </summary>
    private sealed class ServerManager : INewDelhiServerManagementClient
    {
        public List<NewDelhiServerInfo> Servers { get; } =
        [
            Server(1, "Tokyo", new DateTime(2026, 1, 1)),
            Server(2, "Frankfurt", new DateTime(2026, 2, 1)),
        ];

        private static NewDelhiServerInfo Server(int id, string name, DateTime created) =>
            new(id, name, null, "eu-central-1", "", "", $"i-{id}", $"https://{name.ToLower()}.example", NewDelhiDeploymentStatus.Registered, "", created, null,
                InstanceState: NewDelhiInstanceState.Running);

        public Task<NewDelhiServerOptions> Options(CancellationToken cancellationToken) => Task.FromResult(new NewDelhiServerOptions([], 3));
        public Task<List<NewDelhiServerInfo>> List(CancellationToken cancellationToken) { lock (Servers) return Task.FromResult(Servers.ToList()); }
        public Task<NewDelhiServerInfo> Create(CreateNewDelhiServerRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<NewDelhiServerInfo> Start(int newDelhiId, CancellationToken cancellationToken) => Set(newDelhiId, NewDelhiInstanceState.Running);
        public Task<NewDelhiServerInfo> Stop(int newDelhiId, CancellationToken cancellationToken) => Set(newDelhiId, NewDelhiInstanceState.Stopped);
        public Task<NewDelhiServerInfo> Delete(int newDelhiId, CancellationToken cancellationToken) => Set(newDelhiId, NewDelhiInstanceState.Terminated);

        private Task<NewDelhiServerInfo> Set(int id, NewDelhiInstanceState state)
        {
            lock (Servers)
            {
                var index = Servers.FindIndex(x => x.NewDelhiId == id);
                Servers[index] = Servers[index] with { InstanceState = state };
                return Task.FromResult(Servers[index]);
            }
        }
    }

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

        Assert.Equal(["Frankfurt", "Tokyo"], page.Cards.OfType<ServerCardViewModel>().Select(x => x.Server.Name));
        Assert.Same(page.AddCard, page.Cards.Last());

        var frankfurt = page.Servers.Single(x => x.Server.Name == "Frankfurt");
        Assert.True(frankfurt.CanStop);
        desk.Dialogs.Answer = _ => Task.FromResult<DialogResult?>(DialogResult.Yes);
        await frankfurt.StopCommand.ExecuteAsync(null);
        await Desk.Until(() => frankfurt.Server.InstanceState == NewDelhiInstanceState.Stopped);

        Assert.Equal("Stop server", Assert.Single(desk.Dialogs.Shown).Title);
        Assert.True(frankfurt.CanStart);
        Assert.Equal(NewDelhiInstanceState.Running, page.Servers.Single(x => x.Server.Name == "Tokyo").Server.InstanceState);
    }
}
