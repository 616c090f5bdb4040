/*
 * Fetches raw gates from the data stack repository, either for a whole project or for a part of it
 * given as a plot section. The moment filter defaults to Both. A section is read by its From–To
 * range. Any other plot section is read as a single line by its line number, line id and config
 * line id.
 */
using TEMImage.Features.DataPlot.Domain.Entities;
using TEMImage.Shared.Types;
using TEMImage.Features.DataPlot.Domain.Interfaces;
using TEMImage.Features.DataPlot.Domain.UseCases.Interfaces;

namespace TEMImage.Features.DataPlot.Domain.UseCases.Implementations;


/// <summary>
/// Loads raw timegates for a project, line or section.
/// </summary>
public sealed class ShowRawStackDataUseCase : IShowRawStackDataUseCase
{
    private readonly IDataStackRepository _repository;

    public ShowRawStackDataUseCase(
        IDataStackRepository repo)
    {
        _repository = repo;
    }

    /// <inheritdoc/>
    public async Task<List<Gate>> Execute(int projectUid, MomentFilter momentFilter = MomentFilter.Both)
    {
        return await _repository.FetchGatesFromProject(projectUid, momentFilter);
    }

    /// <inheritdoc/>
    public async Task<List<Gate>> Execute(int projectUid, PlotSection plotSection, MomentFilter momentFilter = MomentFilter.Both)
    {
        // IsSection picks a range query using From and To. Otherwise the line fields pick a
        // single-line query, and From and To are not used.
        if (plotSection.IsSection)
        {
            return await _repository.FetchGatesFromProject(projectUid, plotSection.From, plotSection.To, momentFilter);
        }

        return await _repository.FetchGatesFromProject(projectUid, plotSection.LineNumber, plotSection.LineId, plotSection.ConfigLineId, momentFilter);
    }
}
