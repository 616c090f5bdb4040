/*
 * Wraps one log entry for display. The constructor stores severity, time and message, replaces a
 * null message with an empty string, and precomputes a single-line display copy. The display copy
 * keeps at most the first 700 characters and turns each newline or carriage return into a space.
 */
using System;
using System.Buffers;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.Logging;

namespace MITEVEX.ViewModels.ViewModels.LogViewer;

public class LogItemViewModel : ViewModelBase
{
    private const int MaxDisplayMessageLength = 700;

    /// <summary>
    /// A new key is made per instance, so two entries with identical text are still distinct cache
    /// rows.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    public DateTime TimeStamp { get; }

    public LoggerLevel Severity { get; }

    public string Message { get; } = "";

    public string DisplayMessage { get; } = "";

    public LogItemViewModel()
    {
    }

    public LogItemViewModel(LoggerLevel severity, DateTime timeStamp, string message)
    {
        this.TimeStamp = timeStamp;
        this.Severity = severity;
        this.Message = message ?? "";
        DisplayMessage = ToDisplayMessage(Message);
    }

    private static string ToDisplayMessage(string message)
    {
        try
        {
            if (string.IsNullOrEmpty(message))
            {
                return "";
            }

            // Example: a 1000-char message yields 700 chars, and "a\r\nb" becomes "a  b" with two
            // spaces, since each break char is replaced on its own.
            return string.Create(Math.Min(message.Length, MaxDisplayMessageLength), message, static (span, source) =>
            {
                for (int i = 0; i < span.Length; i++)
                {
                    char c = source[i];
                    span[i] = c is '\n' or '\r' ? ' ' : c;
                }
            });
        }
        catch (Exception ex)
        {
            return $"Unable to display log message. Exception: {ex}";
        }
    }
}
