using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using MITEVEX.Utilities.FilePathService;

namespace MITEVEX.Engine.Logging;

/// <summary>
/// One line per REST request, written to its own rolling file in the Logs folder beside the main
/// log. The appender carries the logger's name, which is how the log sender finds the rest logs.
/// </summary>
public abstract class RestLogger
{
    private static readonly object _configureLock = new();
    private readonly ILog _log;

    protected RestLogger(string name)
    {
        lock (_configureLock)
        {
            var logger = (log4net.Repository.Hierarchy.Logger)LogManager.GetLogger(name).Logger;
            if (!logger.Appenders.OfType<FileAppender>().Any(a => a.Name == name))
            {
                var layout = new PatternLayout("%date{yyyy-MM-dd HH:mm:ss.fff} %message%newline");
                layout.ActivateOptions();
                var appender = new RollingFileAppender
                {
                    Name = name,
                    File = Path.Combine(FilePathService.GetApplicationDataFolder(), "Logs", name + ".log"),
                    AppendToFile = true,
                    RollingStyle = RollingFileAppender.RollingMode.Size,
                    MaxSizeRollBackups = 1,
                    MaximumFileSize = "20MB",
                    StaticLogFileName = true,
                    LockingModel = new FileAppender.MinimalLock(),
                    Layout = layout
                };
                appender.ActivateOptions();
                logger.AddAppender(appender);
                // The rest lines stay out of the main log.
                logger.Additivity = false;
                logger.Level = log4net.Core.Level.Info;
                ((Hierarchy)LogManager.GetRepository()).Configured = true;
            }
        }
        _log = LogManager.GetLogger(name);
    }

    public Task AddEntry(string entry)
    {
        _log.Info(entry);
        return Task.CompletedTask;
    }
}

/// <summary>
/// The requests made with an account's key.
/// </summary>
public class PrivateRestLogger() : RestLogger("private_rest");

/// <summary>
/// The requests for public market data.
/// </summary>
public class PublicRestLogger() : RestLogger("public_rest");
