/*
 * Builds profile data from a list of GPS points and an inversion run id, using a search radius in
 * meters.
 */
using TEMImage.Features.ProfilePlot.Domain.Entities;
using TEMImage.Features.ProfilePlot.Domain.ValueObjects;

namespace TEMImage.Features.ProfilePlot.Domain.Interfaces;

public interface IProfileModelDataBuilder
{
    Task<ProfileBuildData> BuildProfileDataAsync(
        IReadOnlyList<ProfileGpsPoint> gpsPoints,
        long inversionRunId,
        double searchRadiusMeters,
        CancellationToken ct = default);
}
