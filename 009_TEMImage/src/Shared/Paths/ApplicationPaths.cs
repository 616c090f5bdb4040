namespace TEMImage.Shared.Paths;

public class ApplicationPaths
{
    /// <summary>
    /// Every other path is derived from this folder under the user's roaming application data.
    /// </summary>
    public static string ApplicationFileDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "TEMImage");
    public static String ApplicationSettingsPath = Path.Combine(ApplicationFileDirectory, "ApplicationSettings.json");
    public static String LogDirectory = Path.Combine(ApplicationFileDirectory, "Logs");
}
