/*
 * Declares line and section lookups for a project: resolving a line number to a nullable uid,
 * listing line numbers and plot sections, checking for lines, and profile-coordinate queries.
 * Sections default to Line navigation mode with no distance, and only some methods take a
 * cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Shared.Sections;
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataPlot.Domain.Interfaces;

public interface ILineRepository
{
    Task<int?> GetLineUidByNumberAsync(int projectId, int lineNumber, CancellationToken ct = default);

    Task<IReadOnlyList<int>> GetLineNumbersForProjectAsync(int projectId);

    Task<IReadOnlyList<PlotSection>> GetSectionsForProjectAsync(int projectId, SectionNavigationMode mode = SectionNavigationMode.Line, double? distanceMeters = null);

    Task<bool> ProjectHasLinesAsync(int projectId);

    Task<double?> GetLineMinProfileCoordinateAsync(int projectId, long? lineId, int lineNumber, CancellationToken ct = default);

    Task<int?> GetLowestLineNumberInProfileRangeAsync(int projectId, double from, double to, CancellationToken ct = default);
}
