/*
 * Fetches station gates from the data stack repository in three ways: by line number, by plot
 * section, or for the whole project. The plot-section overload uses the section's From–To range
 * when IsSection is set. Otherwise it uses the section's line number, line id and config line id.
 * Only the line-number overload fixes the moment filter to Both. The other two take the filter
 * from the caller.
 */
using TEMImage.Features.DataPlot.Domain.Entities;
using TEMImage.Features.DataPlot.Domain.Interfaces;
using TEMImage.Features.DataPlot.Domain.UseCases.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataPlot.Domain.UseCases.Implementations;

/// <summary>
/// Loads station-corrected timegates for a project, line or section.
/// </summary>
public sealed class ShowStationStackDataUseCase : IShowStationStackDataUseCase
{
    private readonly IDataStackRepository _dataStackRepository;

    public ShowStationStackDataUseCase(IDataStackRepository dataStackRepository)
    {
        _dataStackRepository = dataStackRepository;
    }

    public async Task<IEnumerable<Gate>> Execute(int projectUid, int lineNumber)
    {
        // This overload has no filter parameter, so both moments are always requested.
        return await _dataStackRepository.FetchStationGatesFromProject(projectUid, lineNumber, MomentFilter.Both);
    }

    public async Task<IEnumerable<Gate>> Execute(int projectUid, PlotSection plotSection, MomentFilter momentFilter)
    {
        // Same branching as the raw-gate use case: a range query for sections, and a query by line
        // identifiers otherwise.
        if (plotSection.IsSection)
        {
            return await _dataStackRepository.FetchStationGatesFromProject(projectUid, plotSection.From, plotSection.To, momentFilter);
        }

        return await _dataStackRepository.FetchStationGatesFromProject(projectUid, plotSection.LineNumber, plotSection.LineId, plotSection.ConfigLineId, momentFilter);
    }

    public async Task<IEnumerable<Gate>> Execute(int projectUid, MomentFilter momentFilter)
    {
        return await _dataStackRepository.FetchStationGatesFromProject(projectUid, momentFilter);
    }
}
