/*
 * Supplies the list of inversion runs as InversionRunInfo values, with optional cancellation.
 */
using TEMImage.Features.ProfilePlot.Domain.ValueObjects;

namespace TEMImage.Features.ProfilePlot.Domain.Interfaces;

public interface IInversionRunsProvider
{
    Task<IReadOnlyList<InversionRunInfo>> GetAllAsync(CancellationToken ct = default);
}
