using TEMImage.Features.FileImport.Domain.Entities;

namespace TEMImage.Features.FileImport.Domain.UseCases.Interfaces;

public interface IReadControllerSettingsUseCase
{
    /// <summary>
    /// Returns the controller settings stored in the given file, or null when none are available.
    /// </summary>
    Task<ControllerSettings?> TryReadControllerSettings(string path);
}
