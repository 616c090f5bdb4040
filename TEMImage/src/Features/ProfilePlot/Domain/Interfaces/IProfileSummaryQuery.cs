/*
 * Returns profile summaries as a read-only list, with optional cancellation.
 */
using TEMImage.Features.ProfilePlot.Domain.ValueObjects;

namespace TEMImage.Features.ProfilePlot.Domain.Interfaces;

public interface IProfileSummaryQuery
{
    Task<IReadOnlyList<ProfileSummary>> GetAllAsync(CancellationToken ct = default);
}
