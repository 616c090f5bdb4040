/*
 * Builds the paths the program reads and writes: a data folder chosen once in the static
 * constructor, folders nested under it that are created on request, fixed file names combined into
 * those folders, and log locations read from the running log4net configuration. Folder getters
 * chain, so asking for the grids folder also creates Settings and Layout if they are absent.
 * File-path getters only build a name and never create the file. The interface members at the end
 * forward to the static methods, so callers can use a static call or an injected IFilePathService.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MITEVEX.Core.Utilities;

namespace MITEVEX.Utilities.FilePathService;

public class FilePathService : IFilePathService
{
    /// <summary>
    /// Set once by the static constructor and read by every folder getter; all data paths rest on
    /// it.
    /// </summary>
    private static readonly string _applicationDataFolder;

    /// <summary>
    /// Runs before first use of the class. In a debug build the root is the parent of the current
    /// working directory; otherwise it is LocalApplicationData plus the app domain's friendly name,
    /// with "MITEVEX" used when that name is blank, and the folder is created. An exception thrown
    /// here surfaces as TypeInitializationException on every later use of the type.
    /// </summary>
    static FilePathService()
    {
        if (BuildConfigStatics.IsDebug)
        {
            _applicationDataFolder = GetEnvironmentSpecificDebugFolder();
        }
        else
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string subFolderName = AppDomain.CurrentDomain.FriendlyName;
            if (string.IsNullOrWhiteSpace(subFolderName))
            {
                subFolderName = "MITEVEX";
            }
            localAppData = Path.Combine(localAppData, subFolderName);
            if (!Directory.Exists(localAppData))
            {
                Directory.CreateDirectory(localAppData);
            }
            _applicationDataFolder = localAppData;
        }            
    }

    /// <summary>
    /// Returns a relative parent-folder path with the separator of the current OS, so debug paths
    /// resolve against the working directory; any OS other than Windows, Linux or macOS throws.
    /// </summary>
    private static string GetEnvironmentSpecificDebugFolder()
    {
        if (OperatingSystem.IsWindows()) 
        {
            return "..\\"; 
        }
        if (OperatingSystem.IsLinux()) 
        {
            return "../"; 
        }
        if (OperatingSystem.IsMacOS())
        {
            return "../";
        }
        else
        {
            throw new PlatformNotSupportedException();
        }
    }

    public static string GetApplicationDataFolder()
    {
        return _applicationDataFolder;
    }

    /// <summary>
    /// Like the other folder getters, it checks for and creates the folder on every call, so
    /// callers may write into the returned path at once.
    /// </summary>
    public static string GetAutomationsFolder()
    {
        string automationsFolder = Path.Combine(_applicationDataFolder, "Automations");
        if (!Directory.Exists(automationsFolder))
        {
            Directory.CreateDirectory(automationsFolder);
        }
        return automationsFolder;
    }

    public static string GetAutomationsFilePath()
    {
        string fileName = "Automations.Json";
        return Path.Combine(GetAutomationsFolder(), fileName);
    }

    public static string GetSettingsFolder()
    {
        string settingsLocation = Path.Combine(_applicationDataFolder, "Settings");
        if (!Directory.Exists(settingsLocation)) 
        { 
            Directory.CreateDirectory(settingsLocation); 
        }
        return settingsLocation;
    }

    public static string GetTradingViewStorageFolder()
    {
        string settingsLocation = Path.Combine(GetSettingsFolder(), "TradingView");
        if (!Directory.Exists(settingsLocation))
        {
            Directory.CreateDirectory(settingsLocation);
        }
        return settingsLocation;
    }

    public static string GetEngineSettingsFilePath()
    {
        string fileName = "EngineSettings.Json";
        return Path.Combine(GetSettingsFolder(), fileName);
    }

    public static string GetUISettingsFilePath()
    {
        string fileName = "UISettings.Json";
        return Path.Combine(GetSettingsFolder(), fileName);
    }

    public static string GetTelegramSettingsFilePath()
    {
        string fileName = "TelegramSettings.Json";
        return Path.Combine(GetSettingsFolder(), fileName);
    }

    public static string GetTradingDefaultsSettingsFilePath()
    {
        string fileName = "TradingDefaultsSettings.Json";
        return Path.Combine(GetSettingsFolder(), fileName);
    }

    public static string GetFavouritesFilePath()
    {
        string fileName = "Favourites.Json";
        return Path.Combine(GetSettingsFolder(), fileName);
    }

    /// <summary>
    /// Window settings files go in the Layout folder, not directly in Settings.
    /// </summary>
    public static string GetMainWindowSettingsFilePath()
    {
        string fileName = "MainWindowSettings.Json";
        return Path.Combine(GetLayoutFolder(), fileName);
    }

    public static string GetAuthenticationWindowSettingsFilePath()
    {
        string fileName = "AuthenticationWindowSettings.Json";
        return Path.Combine(GetLayoutFolder(), fileName);
    }

    /// <summary>
    /// Layout sits under Settings, so calling this also creates Settings when it is missing; Backup
    /// and Grids nest one level further down.
    /// </summary>
    public static string GetLayoutFolder()
    {
        string settingsLocation = Path.Combine(GetSettingsFolder(), "Layout");
        if (!Directory.Exists(settingsLocation))
        {
            Directory.CreateDirectory(settingsLocation);
        }
        return settingsLocation;
    }

    public static string GetLayoutFilePath()
    {
        string fileName = "StaticViewModels.xml";
        return Path.Combine(GetLayoutFolder(), fileName);
    }

    public static string GetLayoutBackupFolder()
    {
        string settingsLocation = Path.Combine(GetLayoutFolder(), "Backup");
        if (!Directory.Exists(settingsLocation))
        {
            Directory.CreateDirectory(settingsLocation);
        }
        return settingsLocation;
    }

    public static string GetGridsFolder()
    {
        string gridsLocation = Path.Combine(GetLayoutFolder(), "Grids");
        if (!Directory.Exists(gridsLocation))
        {
            Directory.CreateDirectory(gridsLocation);
        }
        return gridsLocation;
    }

    public string GetGridLayoutFilePath()
    {
        string fileName = "Grids.Json";
        return Path.Combine(GetGridsFolder(), fileName);
    }
        
    /// <summary>
    /// Returns a bare file name with no folder; the caller decides where the file lives.
    /// </summary>
    public string GetDashboardIndexFileName()
    {
        return "dashboards.json";
    }

    public string GetTemplatesIndexFileName()
    {
        return "templates.json";
    }

    public static string GetExecutionAlgoCacheFolder()
    {
        string location = Path.Combine(_applicationDataFolder, "ExecutionAlgoCache");
        if (!Directory.Exists(location))
        {
            Directory.CreateDirectory(location);
        }
        return location;
    }

    public static string GetBotPersistenceFolder()
    {
        string location = Path.Combine(_applicationDataFolder, "BotCache");
        if (!Directory.Exists(location))
        {
            Directory.CreateDirectory(location);
        }
        return location;
    }

    /// <summary>
    /// Reads the first FileAppender attached to the log4net root logger; the cast requires the
    /// repository to be a Hierarchy. With no appender the null-coalescing passes an empty string,
    /// Path.GetDirectoryName returns null for it, and the result falls back to an empty string.
    /// </summary>
    public static string GetLogFolderPath()
    {
        var fileAppender = ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository()).Root.Appenders
            .OfType<log4net.Appender.FileAppender>().FirstOrDefault();
        return Path.GetDirectoryName(fileAppender?.File ?? string.Empty) ?? string.Empty;
    }

    /// <summary>
    /// Returns the full path the appender writes to, not just the name, or an empty string when the
    /// root has no FileAppender.
    /// </summary>
    public static string GetLogFileName()
    {
        var fileAppender = ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository()).Root.Appenders
            .OfType<log4net.Appender.FileAppender>().FirstOrDefault();
        return fileAppender == null ? string.Empty : fileAppender.File;
    }

    /// <summary>
    /// Collects the files of the appenders named public_rest and private_rest, searched across all
    /// appenders in the repository rather than only the root's. Appenders with no file or a missing
    /// folder are skipped. Each appender's matches are sorted ordinally, so app.log.10 comes before
    /// app.log.2, and Distinct drops duplicates when both appenders write to the same file.
    /// </summary>
    public static List<string> GetRestLogFilePaths()
    {
        var filePaths = new List<string>();

        var restAppenders = log4net.LogManager.GetRepository()
            .GetAppenders()
            .OfType<log4net.Appender.FileAppender>()
            .Where(x => x.Name == "public_rest" || x.Name == "private_rest");

        foreach (var appender in restAppenders)
        {
            if (string.IsNullOrEmpty(appender.File))
                continue;

            var logDir = Path.GetDirectoryName(appender.File);
            if (string.IsNullOrEmpty(logDir) || !Directory.Exists(logDir))
                continue;

            var logFileName = Path.GetFileName(appender.File);

            // Include the base log file and any rolled copies like .1, .2, etc.
            filePaths.AddRange(Directory.GetFiles(logDir, logFileName + "*")
                .Where(x => IsLogFileOrRolledCopy(Path.GetFileName(x), logFileName))
                .OrderBy(x => x, StringComparer.Ordinal));
        }

        return filePaths.Distinct().ToList();
    }

    /// <summary>
    /// The exact match is case-sensitive, but the prefix check ignores case. After the prefix, the
    /// rest must be a dot followed by at least one digit and nothing else: for app.log, app.log.3
    /// has suffix .3 and passes, app.log. has a suffix of length 1 and fails, app.log.bak fails the
    /// digit test, and app.log2 fails the leading dot.
    /// </summary>
    internal static bool IsLogFileOrRolledCopy(string candidateFileName, string logFileName)
    {
        if (candidateFileName == logFileName)
        {
            return true;
        }

        if (!candidateFileName.StartsWith(logFileName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var suffix = candidateFileName[logFileName.Length..];
        return suffix.Length > 1 && suffix[0] == '.' && suffix.Skip(1).All(char.IsDigit);
    }

    /// <summary>
    /// When no file appender is configured the log folder is empty and Path.Combine returns the
    /// bare file name, so the file is placed relative to the working directory.
    /// </summary>
    public static string GetDumpFilePath()
    {
        string fileName = "SWDump.dmp";
        return Path.Combine(GetLogFolderPath(), fileName);
    }

    public static string GetUnhandledThreadExceptionFilePath()
    {
        string fileName = "UnhandledThreadException.log";
        return Path.Combine(GetLogFolderPath(), fileName);
    }

    public static string GetUnhandledGlobalExceptionFilePath()
    {
        string fileName = "UnhandledGlobalException.log";
        return Path.Combine(GetLogFolderPath(), fileName);
    }

    #region IFilePathService Implementations

    /// <summary>
    /// Each explicit implementation hands the interface call to the static method of the same name,
    /// which is what the unqualified call resolves to here.
    /// </summary>
    string IFilePathService.GetAutomationsFolder() => GetAutomationsFolder();
    string IFilePathService.GetAutomationsFilePath() => GetAutomationsFilePath();
    string IFilePathService.GetSettingsFolder() => GetSettingsFolder();
    string IFilePathService.GetTradingViewStorageFolder() => GetTradingViewStorageFolder();
    string IFilePathService.GetEngineSettingsFilePath() => GetEngineSettingsFilePath();
    string IFilePathService.GetUISettingsFilePath() => GetUISettingsFilePath();
    string IFilePathService.GetTelegramSettingsFilePath() => GetTelegramSettingsFilePath();
    string IFilePathService.GetTradingDefaultsSettingsFilePath() => GetTradingDefaultsSettingsFilePath();
    string IFilePathService.GetFavouritesFilePath() => GetFavouritesFilePath();
    string IFilePathService.GetMainWindowSettingsFilePath() => GetMainWindowSettingsFilePath();
    string IFilePathService.GetAuthenticationWindowSettingsFilePath() => GetAuthenticationWindowSettingsFilePath();
    string IFilePathService.GetLayoutFolder() => GetLayoutFolder();
    string IFilePathService.GetLayoutBackupFolder() => GetLayoutBackupFolder();
    string IFilePathService.GetLayoutFilePath() => GetLayoutFilePath();
    
    string IFilePathService.GetGridLayoutFilePath() => GetGridLayoutFilePath();
    string IFilePathService.GetDashboardIndexFileName() => GetDashboardIndexFileName();
    string IFilePathService.GetExecutionAlgoCacheFolder() => GetExecutionAlgoCacheFolder();
    string IFilePathService.GetBotPersistenceFolder() => GetBotPersistenceFolder();
    string IFilePathService.GetLogFolderPath() => GetLogFolderPath();
    string IFilePathService.GetLogFileName() => GetLogFileName();
    string IFilePathService.GetDumpFilePath() => GetDumpFilePath();
    string IFilePathService.GetUnhandledThreadExceptionFilePath() => GetUnhandledThreadExceptionFilePath();
    string IFilePathService.GetUnhandledGlobalExceptionFilePath() => GetUnhandledGlobalExceptionFilePath();

    #endregion
}
