/*
 * Exposes the shared active-project service to the model plot feature through its own interface,
 * forwarding the current project id, current generation, selection and clearing unchanged.
 */
using TEMImage.Features.ModelPlot.Domain.Interfaces;
using TEMImage.Shared.Contracts.Projects;

namespace TEMImage.Features.ModelPlot.Service;

public sealed class ModelPlotActiveProjectClient : IModelPlotActiveProject
{
    private readonly IActiveProjectService _authority;

    public ModelPlotActiveProjectClient(IActiveProjectService authority)
    {
        _authority = authority;
    }

    public int CurrentProjectId => _authority.CurrentProjectId;

    public long CurrentGeneration => _authority.CurrentGeneration;

    public void Select(int projectId) => _authority.Select(projectId);

    public void Clear() => _authority.Clear();
}
