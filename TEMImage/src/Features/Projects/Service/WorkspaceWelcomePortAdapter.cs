using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Shared.Contracts.Workspace;

namespace TEMImage.Features.Projects.Service;

/// <summary>
/// Bridges <see cref="IWorkspaceActionsContract"/> (in Shared/Contracts) to
/// <c>Projects.Domain.Interfaces.<see cref="IWorkspaceWelcomePort"/></c>. Keeps
/// the Projects feature independent of Application/Infrastructure contract
/// types.
/// </summary>
public sealed class WorkspaceWelcomePortAdapter : IWorkspaceWelcomePort
{
    /// <summary>
    /// Stateless pass-through, so all results and failures come from the contract.
    /// </summary>
    private readonly IWorkspaceActionsContract _contract;

    /// <summary>
    /// Initializes a new instance of the <see cref="WorkspaceWelcomePortAdapter"/> class.
    /// </summary>
    /// <param name="contract">
    /// The late-bound workspace actions contract that forwards create, open, and recent-
    /// workspace queries.
    /// </param>
    public WorkspaceWelcomePortAdapter(IWorkspaceActionsContract contract)
    {
        // A pure pass-through, so the bool results, their meaning and the order of the
        // recent-workspace list are all defined by the contract.
        _contract = contract;
    }

    /// <inheritdoc />
    public Task CreateNewWorkspaceAsync(CancellationToken ct = default) =>
        _contract.CreateNewWorkspaceAsync(ct);

    /// <inheritdoc />
    public Task<bool> CreateWorkspaceAtPathAsync(string path, CancellationToken ct = default) =>
        _contract.CreateWorkspaceAtPathAsync(path, ct);

    /// <inheritdoc />
    public Task<bool> OpenWorkspaceAsync(string path, CancellationToken ct = default) =>
        _contract.OpenWorkspaceAsync(path, ct);

    /// <inheritdoc />
    public IReadOnlyList<string> GetRecentWorkspaces() =>
        _contract.GetRecentWorkspaces();
}
