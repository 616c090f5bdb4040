namespace TEMImage.Features.Startup.Domain.UseCases.Interfaces;

/// <summary>
/// Contract for ensuring a license is checked out at application startup.
/// </summary>
public interface IEnsureStartupLicenseUseCase
{
    /// <summary>
    /// Executes the startup license check and checkout (including supervisor flow).
    /// </summary>
    /// <param name="ct">A token that can be used to cancel the operation.</param>
    /// <returns>True when a license has been checked out.</returns>
    Task<bool> ExecuteAsync(CancellationToken ct = default);

    /// <summary>
    /// Re-confirms with the license server, and only when already checked out deactivates
    /// the seat when permitted. No-op (returns false) when nothing is checked out.
    /// </summary>
    /// <param name="ct">A token that can be used to cancel the operation.</param>
    /// <returns>True when a license remains checked out after confirmation.</returns>
    Task<bool> ConfirmWithServerAsync(CancellationToken ct = default);
}
