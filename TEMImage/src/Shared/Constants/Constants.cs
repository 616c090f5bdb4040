namespace TEMImage.Shared.Constants;

/// <summary>
/// Provides default shared constants.
/// </summary>
public static class Constants
{
    /// <summary>
    /// Gets a value indicating whether the active build targets development.
    /// </summary>
    public const bool DevelopmentEnvironment = false;

    /// <summary>
    /// Virtual workspace file name for legacy import/migration flows.
    /// </summary>
    public const string LegacyImportFileName = "legacy-import";
}
