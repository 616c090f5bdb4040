using System;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;
using NLog;

namespace TEMImage.Shared.Utilities;

public static class GlobalExceptionLogging
{
    private static readonly Logger DefaultLog = LogManager.GetCurrentClassLogger();

    public static void Register()
    {
        // Last-resort: AppDomain-level unhandled exceptions
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // ExceptionObject is not always an Exception, so the cast can yield null and only the
            // message is logged.
            DefaultLog.Fatal(e.ExceptionObject as Exception, "Unhandled exception (AppDomain)");
            // Flush before the process goes down, or buffered targets may lose the fatal entry.
            LogManager.Flush();
        };

        // Unobserved task exceptions (async/await without observing the task)
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            DefaultLog.Fatal(e.Exception, "Unobserved task exception");
            e.SetObserved();     // prevents the process from terminating on finalizer
            LogManager.Flush();
        };
    }

    /// <summary>
    /// Logs every exception as it is thrown, at trace level.
    /// </summary>
    public static void RegisterFirstChanceExceptionTracing()
    {
        // Fires for every throw, including ones caught later, so volume can be high.
        AppDomain.CurrentDomain.FirstChanceException += (_, eventArgs) =>
        {
            try
            {
                // Any exception thrown while logging would raise this event again and could
                // recurse without end.
                DefaultLog.Trace(
                    "First-chance {ExceptionType}: {ExceptionMessage}",
                    eventArgs.Exception.GetType().Name,
                    eventArgs.Exception.Message);
            }
            catch
            {
                // Swallow: absolutely nothing else may observe exceptions of
                // any form while the logger itself is running.
            }
        };
    }
}
