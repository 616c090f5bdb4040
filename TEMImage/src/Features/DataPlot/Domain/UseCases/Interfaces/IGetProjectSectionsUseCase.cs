/*
 * Declares section retrieval for a project with the same defaults as the line repository, plus
 * line checks and profile-coordinate lookups; unlike the repository, none of these methods take a
 * cancellation token.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TEMImage.Shared.Sections;
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataPlot.Domain.UseCases.Interfaces;

public interface IGetProjectSectionsUseCase
{
    Task<IReadOnlyList<PlotSection>> Execute(int projectId, SectionNavigationMode mode = SectionNavigationMode.Line, double? distanceMeters = null);
    Task<bool> ProjectHasLinesAsync(int projectId);
    Task<double?> GetLineMinProfileCoordinateAsync(int projectId, long? lineId, int lineNumber);
    Task<int?> GetLowestLineNumberInProfileRangeAsync(int projectId, double from, double to);
}
