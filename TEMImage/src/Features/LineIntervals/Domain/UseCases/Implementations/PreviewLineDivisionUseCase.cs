using TEMImage.Features.LineIntervals.Domain.Entities;
using TEMImage.Features.LineIntervals.Domain.Interfaces;
using TEMImage.Features.LineIntervals.Domain.UseCases.Interfaces;

namespace TEMImage.Features.LineIntervals.Domain.UseCases.Implementations;

/// <summary>
/// Computes one chosen method's result without saving it, by reusing the exact algorithm Save later runs, so the preview shows what Save would produce.
/// </summary>
/// <param name="track">Shared GPS track repository.</param>
/// <param name="algorithms">The registered division algorithms, one per method.</param>
public sealed class PreviewLineDivisionUseCase(
    ILineIntervalTrackRepository track,
    IEnumerable<ILineDivisionAlgorithm> algorithms) : IPreviewLineDivisionUseCase
{
    /// <summary>
    /// ToDictionary throws if two algorithms register the same method, so duplicate registration
    /// fails when the use case is created.
    /// </summary>
    private readonly IReadOnlyDictionary<LineDivisionMethod, ILineDivisionAlgorithm> _algorithms =
        algorithms.ToDictionary(algorithm => algorithm.Method);

    /// <inheritdoc />
    public async Task<IReadOnlyList<LineInterval>> ExecuteAsync(
        long projectId,
        LineDivisionMethod method,
        LineDivisionSettings settings,
        CancellationToken ct = default)
    {
        if (!_algorithms.TryGetValue(method, out ILineDivisionAlgorithm? algorithm))
        {
            // An unregistered method is rejected before the track is loaded.
            throw new ArgumentOutOfRangeException(nameof(method), method, "No line-division algorithm is registered for this method.");
        }

        IReadOnlyList<TrackPoint> points = await track.GetProjectTrackAsync(projectId, ct);
        return algorithm.Divide(points, settings);
    }
}
