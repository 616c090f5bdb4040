namespace TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;

/// <summary>
/// Delete use case; the boolean result separates a missing run from a deleted one.
/// </summary>
public interface IDeleteInversionRunUseCase
{
    /// <summary>
    /// Deletes the inversion run and every row referencing it (model_result, model_limits,
    /// input_data_moment). Runs in a single transaction. Returns true if the run existed
    /// and was deleted; false if not found.
    /// </summary>
    Task<bool> ExecuteAsync(long inversionRunId, CancellationToken ct = default);
}
