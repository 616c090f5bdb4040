/*
 * Reads properties of an inversion run by id, either the full property set or only its moment
 * selection.
 */
using TEMImage.Features.LupusInversion.Domain.Entities;

namespace TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;

public interface IInversionRunPropertiesUseCase
{
    Task<InversionRunProperties> GetAsync(long inversionRunId, CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so a run may yield no moment selection.
    /// </summary>
    Task<MomentSelection?> GetMomentSelectionAsync(long inversionRunId, CancellationToken ct = default);
}
