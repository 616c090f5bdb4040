/*
 * Declares three overloads that fetch gates for a project: by line number, by plot section with a
 * moment filter, or by a moment filter alone.
 */
using TEMImage.Features.DataPlot.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataPlot.Domain.UseCases.Interfaces;

public interface IShowStationStackDataUseCase
{
    Task<IEnumerable<Gate>> Execute(int projectUid, int lineNumber);
    Task<IEnumerable<Gate>> Execute(int projectUid, PlotSection plotSection, MomentFilter moment);
    Task<IEnumerable<Gate>> Execute(int projectUid, MomentFilter momentFilter);
}
