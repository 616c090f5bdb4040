using TEMImage.Features.ModelPlot.Domain.Entities;
using TEMImage.Shared.Sections;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Plot.ModelPlot.Entities;

namespace TEMImage.Features.ModelPlot.Domain.UseCases.Interfaces;

/// <summary>
/// Loads station models for a plot section, project-wide data bounds, and the list of selectable
/// sections.
/// </summary>
public interface IPlotModelsUseCase
{
    /// <param name="section">The project line or fixed interval section to show.</param>
    /// <param name="inversionRunId">The inversion run that produced the model data.</param>
    Task<IEnumerable<StationPlotModel>> ExecuteAsync(
        PlotSection section,
        long inversionRunId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the project-level data extent, optionally restricted to one inversion run.
    /// </summary>
    Task<ModelPlotProjectBounds?> GetBoundsAsync(
        long projectId,
        long? inversionRunId = null);

    /// <summary>
    /// Returns all selectable sections for the current project, using the requested navigation mode.
    /// </summary>
    Task<IReadOnlyList<PlotSection>> GetProjectSectionsAsync(
        long projectId,
        SectionNavigationMode mode,
        double? distanceMeters = null);
}
