namespace TEMImage.Features.Startup.Domain.UseCases.Interfaces;

/// <summary>
/// Contract for opening the license dialog (wrapped with dialog styling).
/// </summary>
public interface IOpenLicenseUseCase
{
    /// <summary>
    /// Opens the license dialog and waits until it closes.
    /// </summary>
    /// <param name="ct">A token that can be used to cancel the operation.</param>
    public Task ExecuteAsync(CancellationToken ct = default);
}
