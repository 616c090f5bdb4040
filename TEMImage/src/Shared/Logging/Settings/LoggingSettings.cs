/*
 * Defines the logging settings feature, marked as a developer setting, with four categories: file,
 * crash file, database and console log. Each category has its own Enable switch and a minimum
 * level. The file and crash logs also hold a directory and an NLog layout, and the console log
 * holds a layout.
 */
using TEMImage.Shared.ApplicationSettings.Attributes;
using TEMImage.Shared.Paths;

namespace TEMImage.Shared.Logging.Settings;

[AppSettingsFeature(FeatureName = "Logging", DeveloperSetting = true, Icon = "📄")]
public class LoggingSettings
{
    /// <summary>
    /// nameof yields just "Enable", the name of the switch inside the category's own settings type
    /// rather than on this class.
    /// </summary>
    [AppSettingsCategory(CategoryName = "File log", DeveloperCategory = true, EnableProperty = nameof(FileLogSettings.Enable))]
    public FileLogSettings FileLog { get; set; } = new();

    [AppSettingsCategory(CategoryName = "Crash log", DeveloperCategory = true, EnableProperty = nameof(CrashFileLogSettings.Enable))]
    public CrashFileLogSettings CrashLog { get; set; } = new();

    [AppSettingsCategory(CategoryName = "Database log", DeveloperCategory = true, EnableProperty = nameof(DatabaseLogSettings.Enable))]
    public DatabaseLogSettings DatabaseLog { get; set; } = new();

    [AppSettingsCategory(CategoryName = "Console log", DeveloperCategory = true, EnableProperty = nameof(ConsoleLogSettings.Enable))]
    public ConsoleLogSettings ConsoleLog { get; set; } = new();
}

/// <summary>
/// Crash log defaults to enabled at Fatal, so only the most severe events pass, and it writes into
/// the same default directory as the file log.
/// </summary>
public class CrashFileLogSettings
{
    [AppSettingValue] public bool Enable { get; set; } = true;

    [AppSettingValue] public LogLevelEnum MinimumLevel { get; set; } = LogLevelEnum.Fatal;

    /// <summary>
    /// The default is the Logs folder under the roaming application data folder, taken from
    /// ApplicationPaths when an instance is created.
    /// </summary>
    [AppSettingValue] public string LogDirectory { get; set; } = ApplicationPaths.LogDirectory;

    /// <summary>
    /// Renders the timestamp, level, log-source, message and, when the event has one, the full
    /// exception text through its ToString.
    /// </summary>
    [AppSettingValue]
    public string Layout { get; set; } = "${longdate} |${level}| [${log-source}] - ${message} ${exception:format=ToString}";
}

public class FileLogSettings
{
    [AppSettingValue] public bool Enable { get; set; } = true;

    [AppSettingValue(DisplayName = "Log level")]
    public LogLevelEnum MinimumLevel { get; set; } = LogLevelEnum.Info;

    [AppSettingValue] public string LogDirectory { get; set; } = ApplicationPaths.LogDirectory;

    [AppSettingValue]
    public string Layout { get; set; } = "${longdate} |${level}| [${log-source}] - ${message} ${exception:format=ToString}";
}

/// <summary>
/// Database logging is on by default but passes only Fatal events, and it has no directory or
/// layout of its own.
/// </summary>
public class DatabaseLogSettings
{
    [AppSettingValue] public bool Enable { get; set; } = true;

    [AppSettingValue(DisplayName = "Log level")]
    public LogLevelEnum MinimumLevel { get; set; } = LogLevelEnum.Fatal;
}

public class ConsoleLogSettings
{
    /// <summary>
    /// Unlike the other three categories, the console log is off by default, since a bool property
    /// with no initializer is false.
    /// </summary>
    [AppSettingValue] public bool Enable { get; set; }

    [AppSettingValue(DisplayName = "Log level")]
    public LogLevelEnum MinimumLevel { get; set; } = LogLevelEnum.Info;

    [AppSettingValue(DisplayName = "Message layout (for details see: https://nlog-project.org/config/?tab=layout-renderers)")]
    public string Layout { get; set; } = "${longdate} |${level}| [${log-source}] - ${message} ${exception:format=ToString}";
}
