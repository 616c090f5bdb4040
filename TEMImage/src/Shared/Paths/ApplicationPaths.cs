namespace TEMImage.Shared.Paths;

public class ApplicationPaths
{
    /// <summary>
    /// Every other path is derived from this folder under the user's roaming application data;
    /// it is created when missing, so the settings file can be written on a first start.
    /// </summary>
    public static string ApplicationFileDirectory = Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "TEMImage")).FullName;
    public static String ApplicationSettingsPath = Path.Combine(ApplicationFileDirectory, "ApplicationSettings.json");
    public static String LogDirectory = Path.Combine(ApplicationFileDirectory, "Logs");
}
