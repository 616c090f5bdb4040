/*
 * Wraps the shared visibility contract for the map feature. IsPopulated and CurrentGeneration read
 * through to the contract on each access. VisibleProjects builds a fresh list of MapVisibleProject
 * on every read, so callers get a snapshot. The contract's DesiredStateChanged is re-raised from
 * this client, and GPS load reports go straight to the contract.
 */
using TEMImage.Features.Map.Domain.Interfaces;
using TEMImage.Shared.Contracts.Map;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Map.Service;
/// <summary>
/// Type-converting client: forwards to the shared contract and adapts DTOs into domain
/// models.
/// </summary>
public sealed class MapProjectVisibilityClient : IMapProjectVisibility
{
    private readonly IMapProjectVisibilityContract _contract;

    public MapProjectVisibilityClient(IMapProjectVisibilityContract contract)
    {
        _contract = contract;
        // Listeners see this client as the sender, not the contract. Because the lambda captures
        // this client, the contract keeps it alive while the subscription lasts.
        _contract.DesiredStateChanged += (s, e) => DesiredStateChanged?.Invoke(this, e);
    }

    /// <inheritdoc/>
    public bool IsPopulated => _contract.IsPopulated;

    /// <inheritdoc/>
    public long CurrentGeneration => _contract.CurrentGeneration;

    /// <inheritdoc/>
    public IReadOnlyList<MapVisibleProject> VisibleProjects =>
        _contract.VisibleProjects
            .Select(p => new MapVisibleProject(p.ProjectId, p.ProjectName, p.DisplayMode))
            .ToList();

    /// <inheritdoc/>
    public event EventHandler? DesiredStateChanged;

    /// <inheritdoc/>
    public void ReportGpsLoadState(int projectId, MapProjectGpsLoadState state)
        => _contract.ReportGpsLoadState(projectId, state);
}
