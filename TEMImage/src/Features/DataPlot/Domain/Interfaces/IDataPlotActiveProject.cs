/*
 * Exposes the current project id and generation, with Select and Clear.
 */
namespace TEMImage.Features.DataPlot.Domain.Interfaces;

public interface IDataPlotActiveProject
{
    int CurrentProjectId { get; }

    long CurrentGeneration { get; }

    void Select(int projectId);

    void Clear();
}
