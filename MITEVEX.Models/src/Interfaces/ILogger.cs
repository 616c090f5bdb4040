/*
 * Logs at debug, info, warn and error levels as Tasks, raises OnLog events, keeps historical log
 * event and app feedback lists, and accepts async subscriber callbacks. Each Error overload, and
 * LogErrorMessageOnce, fills callingMemberName through CallerMemberName when the argument is left
 * out. The debug, info and warning Once variants instead take an optional object next to the
 * message.
 */
using MITEVEX.Models.Logging;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Models.Interfaces
{
    public interface ILogger
    {
        event EventHandler<SWLogEvent> OnLog;

        /// <summary>
        /// Callback will return every 'Curated and Critical' LogEvent that "informs the app" for "FEEDBACK"
        /// </summary>
        bool SubscribeToLogEvents(SWSubscribeType subscribe, Func<SWLogEvent, Task> callback);

        List<SWLogEvent> GetHistoricalLogEventArgs();

        List<SWAppFeedback> GetHistoricalAppFeedbackEventArgs();

        Task Debug(string message);

        Task Info(string message);

        Task Warn(string message);

        Task Error(string message, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "");

        Task Error(Exception exception, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "");

        /// <summary>
        /// Error_UI takes only an exception, like the second Error overload, and also captures the
        /// caller name.
        /// </summary>
        Task Error_UI(Exception exception, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "");

        Task LogDebugMessageOnce(string message, object? o = null);

        Task LogInfoMessageOnce(string message, object? o = null);

        Task LogWarningMessageOnce(string message, object? o = null);

        Task LogErrorMessageOnce(string message, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "");
    }
}
