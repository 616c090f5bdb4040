using TEMImage.Shared.Types;

namespace TEMImage.Shared.Contracts.LupusInversion;

/// <summary>
/// Deletes an inversion result set.
/// </summary>
public interface IDeleteInversionContract
{
    /// <summary>
    /// Success or failure comes back in the Result rather than as an exception.
    /// </summary>
    Task<Result<bool>> DeleteInversionRunAsync(long inversionRunId, CancellationToken ct = default);
}
