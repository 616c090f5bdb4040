namespace MITEVEX.Models.DTO.Settings;

/// <summary>
/// The engine settings as the settings service exposes them.
/// </summary>
public interface IEngineSettings
{
}
