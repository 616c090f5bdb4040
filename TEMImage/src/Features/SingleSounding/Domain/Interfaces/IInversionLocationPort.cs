using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.SingleSounding.Domain.Entities;

namespace TEMImage.Features.SingleSounding.Domain.Interfaces;

/// <summary>
/// Port for resolving the inversion-model XY location of an inversion run.
/// </summary>
public interface IInversionLocationPort
{
    /// <summary>
    /// Gets the inversion model location for the given inversion run.
    /// </summary>
    /// <param name="inversionRunId">The inversion run ID to query.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Inversion location if found; otherwise null.</returns>
    Task<InversionLocation?> GetInversionLocationAsync(long inversionRunId, CancellationToken ct = default);
}
