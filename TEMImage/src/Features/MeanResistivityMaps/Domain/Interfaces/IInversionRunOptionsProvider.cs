/*
 * Supplies the inversion run options offered for choosing, with optional cancellation.
 */
using TEMImage.Features.MeanResistivityMaps.Domain.Entities;

namespace TEMImage.Features.MeanResistivityMaps.Domain.Interfaces;

public interface IInversionRunOptionsProvider
{
    Task<IReadOnlyList<InversionRunOption>> GetOptionsAsync(CancellationToken ct = default);
}
