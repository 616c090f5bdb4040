/*
 * Builds the NLog configuration from the logging settings and keeps it in step with them.
 * ConfigureNLog registers the custom layout renderers, replaces the whole configuration once from
 * the current settings, then subscribes to settings changes; each later change edits the live
 * configuration in place, adding, retuning or removing the file, crash and database targets and
 * their rules. Errors during the first setup are logged rather than thrown.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Logging;
using NLog;
using NLog.Config;
using NLog.LayoutRenderers;
using NLog.Layouts;
using NLog.Targets;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Logging.LayoutRenderers;
using TEMImage.Shared.Logging.Settings;
using TEMImage.Shared.Logging.Targets;
using LogLevel = NLog.LogLevel;

namespace TEMImage.Shared.Logging.Service;

public class NLogConfigurationService
{
    private readonly IAppSettings _appSettings;
    private readonly IDatabaseService _databaseService;
    private readonly ILogger<NLogConfigurationService> _logger;
    /// <summary>
    /// Source of the logging settings; ConfigureNLog subscribes to its PropertyChanged so later
    /// edits reach the live NLog configuration.
    /// </summary>
    private ISettingReader<LoggingSettings> _loggingSettings;

    public NLogConfigurationService(
        IAppSettings appSettings,
        ISettingReader<LoggingSettings> settings,
        IDatabaseService databaseService,
        ILogger<NLogConfigurationService> logger)
    {
        _appSettings = appSettings;
        _databaseService = databaseService;
        _loggingSettings = settings;
        _logger = logger;
    }

    public void ConfigureNLog()
    {
        try
        {
            // The renderers are registered before the settings-based configuration is applied, so
            // layouts that use first-none-empty, shared, feature or log-source can resolve them.
            LogManager.Setup()
                .SetupExtensions(s =>
                {
                    s.RegisterLayoutRenderer<FirstNoneEmptyRenderer>()
                     .RegisterLayoutRenderer<SharedNameRenderer>()
                     .RegisterLayoutRenderer<FeatureNameRenderer>()
                     .RegisterLayoutRenderer<LogSourceRenderer>();
                });

            ApplyConfiguration(_loggingSettings.Value);
            // The handler is attached only after the first configuration succeeds; if anything
            // above throws, later settings changes are not picked up.
            _loggingSettings.PropertyChanged += OnLoggingSettingsChanged;
        }
        catch (Exception ex)
        {
            // Startup continues without rethrowing; if the failure came before the assignment in
            // ApplyConfiguration, NLog keeps whatever configuration it had.
            _logger.LogError(ex, "Failed to configure NLog");
        }
    }

    private void OnLoggingSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a replacement of the whole Value triggers an update; other property notifications
        // from the reader are ignored.
        if (e.PropertyName != nameof(ISettingReader<LoggingSettings>.Value))
        {
            return;
        }

        UpdateConfiguration(_loggingSettings.Value);
        _logger.LogInformation("Logging configuration reloaded after a settings change");
    }

    private void UpdateConfiguration(LoggingSettings settings)
    {
        // When NLog has no active configuration the change is dropped rather than building one.
        LoggingConfiguration? config = LogManager.Configuration;
        if (config is null)
        {
            return;
        }

        // Update File target in-place
        if (settings.FileLog.Enable)
        {
            // If no FileTarget named file exists yet, for example because the file log was just
            // switched on, the else branch creates one with the same archive options
            // ApplyConfiguration uses.
            Target? target = config.FindTargetByName("file");
            if (target is FileTarget fileTarget)
            {
                fileTarget.Layout = settings.FileLog.Layout;
                fileTarget.FileName = Path.Combine(settings.FileLog.LogDirectory, "TEMImage.log");

                // The rule is found by the target it writes to; SetLoggingLevels then enables
                // every level from the configured minimum through Fatal, so lowering the minimum
                // widens the rule.
                LoggingRule? fileRule = config.LoggingRules.FirstOrDefault(r => r.Targets.Contains(fileTarget));
                if (fileRule is not null)
                {
                    fileRule.SetLoggingLevels(settings.FileLog.MinimumLevel.ToNLogLevel(), LogLevel.Fatal);
                }
                else
                {
                    // A target without a rule would receive nothing, so a rule covering every
                    // logger name (*) is added.
                    config.AddRule(settings.FileLog.MinimumLevel.ToNLogLevel(), LogLevel.Fatal, fileTarget, "*");
                }
            }
            else
            {
                // Old files are archived at startup and kept for at most 30 days and 30 files,
                // written as UTF-8 with the log directory created when missing.
                FileTarget newFileTarget = new("file")
                {
                    FileName = Path.Combine(settings.FileLog.LogDirectory, "TEMImage.log"),
                    Layout = settings.FileLog.Layout,
                    ArchiveSuffixFormat = " _{1:yyyyMMdd}_{0:00}",
                    MaxArchiveDays = 30,
                    MaxArchiveFiles = 30,
                    ArchiveOldFileOnStartup = true,
                    Encoding = Encoding.UTF8,
                    CreateDirs = true
                };
                config.AddTarget(newFileTarget);
                config.AddRule(settings.FileLog.MinimumLevel.ToNLogLevel(), LogLevel.Fatal, newFileTarget, "*");
            }
        }
        else
        {
            // Disabling the file log removes the target and a rule by the same name from the live
            // configuration.
            config.RemoveTarget("file");
            config.RemoveRuleByName("file");
        }

        // Update Crash target in-place
        if (settings.CrashLog.Enable)
        {
            // The crash log follows the same steps as the file log, with its own directory,
            // layout, minimum level and the TEMImage.crash file name.
            Target? target = config.FindTargetByName("crash");
            if (target is FileTarget crashTarget)
            {
                crashTarget.Layout = settings.CrashLog.Layout;
                crashTarget.FileName = Path.Combine(settings.CrashLog.LogDirectory, "TEMImage.crash");

                LoggingRule? crashRule = config.LoggingRules.FirstOrDefault(r => r.Targets.Contains(crashTarget));
                if (crashRule is not null)
                {
                    crashRule.SetLoggingLevels(settings.CrashLog.MinimumLevel.ToNLogLevel(), LogLevel.Fatal);
                }
                else
                {
                    config.AddRule(settings.CrashLog.MinimumLevel.ToNLogLevel(), LogLevel.Fatal, crashTarget, "*");
                }
            }
            else
            {
                FileTarget newCrashTarget = new("crash")
                {
                    FileName = Path.Combine(settings.CrashLog.LogDirectory, "TEMImage.crash"),
                    Layout = settings.CrashLog.Layout,
                    ArchiveSuffixFormat = " _{1:yyyyMMdd}_{0:00}",
                    MaxArchiveDays = 30,
                    MaxArchiveFiles = 30,
                    ArchiveOldFileOnStartup = true,
                    Encoding = Encoding.UTF8,
                    CreateDirs = true
                };
                config.AddTarget(newCrashTarget);
                config.AddRule(settings.CrashLog.MinimumLevel.ToNLogLevel(), LogLevel.Fatal, newCrashTarget, "*");
            }
        }
        else
        {
            config.RemoveTarget("crash");
            config.RemoveRuleByName("crash");
        }

        // Update Database target in-place
        if (settings.DatabaseLog.Enable)
        {
            // An existing database target keeps its connection; only its rule's minimum level is
            // retuned.
            Target? target = config.FindTargetByName("dbLog");
            if (target is DatabaseTarget dbLogTarget)
            {
                LoggingRule? dbRule = config.LoggingRules.FirstOrDefault(r => r.Targets.Contains(dbLogTarget));
                if (dbRule is not null)
                {
                    dbRule.SetLoggingLevels(settings.DatabaseLog.MinimumLevel.ToNLogLevel(), LogLevel.Fatal);
                }
                else
                {
                    config.AddRule(settings.DatabaseLog.MinimumLevel.ToNLogLevel(), LogLevel.Fatal, dbLogTarget, "*");
                }
            }
            else
            {
                // A new table connection is requested only when the database target is being
                // created.
                DatabaseTarget newDbLogTarget = new("dbLog", _databaseService.CreateNewTableConnection<LogTable>());
                config.AddTarget(newDbLogTarget);
                config.AddRule(settings.DatabaseLog.MinimumLevel.ToNLogLevel(), LogLevel.Fatal, newDbLogTarget, "*");
            }
        }
        else
        {
            config.RemoveTarget("dbLog");
            config.RemoveRuleByName("dbLog");
        }

        // Existing loggers keep the targets they resolved earlier until told to re-read the edited
        // configuration; without this the changes reach only loggers created afterwards.
        LogManager.ReconfigExistingLoggers();
    }

    private void ApplyConfiguration(LoggingSettings settings)
    {
        LoggingConfiguration? oldConfig = LogManager.Configuration;
        // Starts from an empty configuration, so a sink disabled in settings is simply absent
        // rather than removed.
        LoggingConfiguration config = new();

        if (settings.FileLog.Enable)
        {
            FileTarget fileTarget = new("file")
            {
                FileName = Path.Combine(settings.FileLog.LogDirectory, "TEMImage.log"),
                Layout = settings.FileLog.Layout,
                ArchiveSuffixFormat = " _{1:yyyyMMdd}_{0:00}",
                MaxArchiveDays = 30,
                MaxArchiveFiles = 30,
                ArchiveOldFileOnStartup = true,
                Encoding = Encoding.UTF8,
                CreateDirs = true
            };
            config.AddTarget(fileTarget);
            config.AddRule(settings.FileLog.MinimumLevel.ToNLogLevel(), LogLevel.Fatal, fileTarget, "*");
        }

        if (settings.CrashLog.Enable)
        {
            FileTarget crashTarget = new("crash")
            {
                FileName = Path.Combine(settings.CrashLog.LogDirectory, "TEMImage.crash"),
                Layout = settings.CrashLog.Layout,
                ArchiveSuffixFormat = " _{1:yyyyMMdd}_{0:00}",
                MaxArchiveDays = 30,
                MaxArchiveFiles = 30,
                ArchiveOldFileOnStartup = true,
                Encoding = Encoding.UTF8,
                CreateDirs = true
            };
            config.AddTarget(crashTarget);
            config.AddRule(settings.CrashLog.MinimumLevel.ToNLogLevel(), LogLevel.Fatal, crashTarget, "*");
        }

        if (settings.DatabaseLog.Enable)
        {
            // The database sink writes through a connection created for the log table; unlike the
            // file sinks it takes no layout or directory from settings here.
            DatabaseTarget dbLogTarget = new("dbLog", _databaseService.CreateNewTableConnection<LogTable>());
            config.AddTarget(dbLogTarget);
            config.AddRule(settings.DatabaseLog.MinimumLevel.ToNLogLevel(), LogLevel.Fatal, dbLogTarget, "*");
        }

        // Assigning Configuration swaps the whole set of targets and rules in one step and applies
        // it to loggers already created.
        LogManager.Configuration = config;
    }
}
