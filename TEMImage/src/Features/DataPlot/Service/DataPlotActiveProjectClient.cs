/*
 * Forwards every Data Plot request for the current project id, generation, selection and clearing
 * to the shared active-project service without caching anything, so each property read reflects
 * that service at the moment of reading.
 */
using TEMImage.Features.DataPlot.Domain.Interfaces;
using TEMImage.Shared.Contracts.Projects;

namespace TEMImage.Features.DataPlot.Service;

/// <summary>
/// Feature-local adapter over shared <see cref="IActiveProjectService"/> for
/// the Data Plot generation consumers.
/// </summary>
public sealed class DataPlotActiveProjectClient : IDataPlotActiveProject
{
    private readonly IActiveProjectService _authority;

    public DataPlotActiveProjectClient(IActiveProjectService authority)
    {
        _authority = authority;
    }

    public int CurrentProjectId => _authority.CurrentProjectId;

    public long CurrentGeneration => _authority.CurrentGeneration;

    public void Select(int projectId) => _authority.Select(projectId);

    public void Clear() => _authority.Clear();
}
