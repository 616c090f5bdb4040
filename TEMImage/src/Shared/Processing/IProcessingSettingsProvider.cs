namespace TEMImage.Shared.Processing;

/// <summary>Builds the processing settings from the application settings.</summary>
public interface IProcessingSettingsProvider
{
    ProcessingSettings BuildFromApplicationSettings(double? distanceThresholdOverride = null);
}
