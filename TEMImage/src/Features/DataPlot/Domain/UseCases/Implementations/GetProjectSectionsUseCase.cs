/*
 * Answers the plot's questions about a project's lines through the line repository. It gives the
 * section list for a navigation mode and optional distance, whether the project has any lines, a
 * line's minimum profile coordinate, and the lowest line number in a profile range. Each method
 * passes its arguments through unchanged and adds no checks of its own.
 */
using TEMImage.Features.DataPlot.Domain.Interfaces;
using TEMImage.Features.DataPlot.Domain.UseCases.Interfaces;
using TEMImage.Shared.Sections;
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataPlot.Domain.UseCases.Implementations;

/// <inheritdoc/>
public sealed class GetProjectSectionsUseCase(ILineRepository lineRepository) : IGetProjectSectionsUseCase
{
    /// <summary>
    /// A null repository is rejected when the object is built, so the methods below can call it
    /// without checking.
    /// </summary>
    private readonly ILineRepository _lineRepository = lineRepository ?? throw new ArgumentNullException(nameof(lineRepository));

    /// <inheritdoc/>
    public async Task<IReadOnlyList<PlotSection>> Execute(int projectId, SectionNavigationMode mode = SectionNavigationMode.Line, double? distanceMeters = null)
    {
        // The mode defaults to Line and distanceMeters to null, and both reach the repository as
        // given.
        return await _lineRepository.GetSectionsForProjectAsync(projectId, mode, distanceMeters);
    }

    /// <inheritdoc/>
    public Task<bool> ProjectHasLinesAsync(int projectId)
    {
        return _lineRepository.ProjectHasLinesAsync(projectId);
    }

    /// <inheritdoc/>
    public Task<double?> GetLineMinProfileCoordinateAsync(int projectId, long? lineId, int lineNumber)
    {
        return _lineRepository.GetLineMinProfileCoordinateAsync(projectId, lineId, lineNumber);
    }

    /// <inheritdoc/>
    public Task<int?> GetLowestLineNumberInProfileRangeAsync(int projectId, double from, double to)
    {
        return _lineRepository.GetLowestLineNumberInProfileRangeAsync(projectId, from, to);
    }
}
