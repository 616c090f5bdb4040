/*
 * Looks up a line's identifier from its line number within a project by asking the line
 * repository, and returns the repository's nullable result unchanged.
 */
using TEMImage.Features.DataPlot.Domain.Interfaces;
using TEMImage.Features.DataPlot.Domain.UseCases.Interfaces;

namespace TEMImage.Features.DataPlot.Domain.UseCases.Implementations;

/// <inheritdoc/>
public sealed class GetLineUidByNumberUseCase : IGetLineUidByNumberUseCase
{
    private readonly ILineRepository _lines;

    public GetLineUidByNumberUseCase(ILineRepository lines)
    {
        // A missing repository fails when the object is built, not on the first lookup.
        _lines = lines ?? throw new ArgumentNullException(nameof(lines));
    }

    /// <inheritdoc/>
    public async Task<int?> Execute(int projectId, int lineNumber)
    {
        return await _lines.GetLineUidByNumberAsync(projectId, lineNumber);
    }
}
