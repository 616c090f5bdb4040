/*
 * Loads a project's track as a read-only list of track points.
 */
using TEMImage.Features.LineIntervals.Domain.Entities;

namespace TEMImage.Features.LineIntervals.Domain.Interfaces;

public interface ILineIntervalTrackRepository
{
    Task<IReadOnlyList<TrackPoint>> GetProjectTrackAsync(long projectId, CancellationToken ct = default);
}
