/*
 * Keeps two servers in a list, Tokyo and Frankfurt, with Frankfurt created later. It answers
 * start, stop and delete by changing only the chosen server's instance state. Listing and state
 * changes both lock on the list, so a listing never sees it while an entry is being replaced.
 */
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.Tests;

/// <summary>
/// The user's servers as the management service keeps them.
/// </summary>
internal sealed class ServerManager : INewDelhiServerManagementClient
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
    /// <summary>
    /// Hands out a copy, so a caller's list does not change when Set later replaces an entry.
    /// </summary>
    public Task<List<NewDelhiServerInfo>> List(CancellationToken cancellationToken) { lock (Servers) return Task.FromResult(Servers.ToList()); }
    /// <summary>
    /// Creating a server is not supported here and throws.
    /// </summary>
    public Task<NewDelhiServerInfo> Create(CreateNewDelhiServerRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<NewDelhiServerInfo> Start(int newDelhiId, CancellationToken cancellationToken) => Set(newDelhiId, NewDelhiInstanceState.Running);
    public Task<NewDelhiServerInfo> Stop(int newDelhiId, CancellationToken cancellationToken) => Set(newDelhiId, NewDelhiInstanceState.Stopped);
    public Task<NewDelhiServerInfo> Delete(int newDelhiId, CancellationToken cancellationToken) => Set(newDelhiId, NewDelhiInstanceState.Terminated);

    private Task<NewDelhiServerInfo> Set(int id, NewDelhiInstanceState state)
    {
        lock (Servers)
        {
            var index = Servers.FindIndex(x => x.NewDelhiId == id);
            // Entries are replaced with a changed copy. An id not in the list gives index -1, and
            // the indexer then throws.
            Servers[index] = Servers[index] with { InstanceState = state };
            return Task.FromResult(Servers[index]);
        }
    }
}
