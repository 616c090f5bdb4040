using System;


namespace TEMImage.Shared.Types;

/// <summary>
/// Represents an error or warning with optional exception details
/// </summary>
public class Error
{
    /// <summary>
    /// An error needs a message or an exception, otherwise this throws ArgumentException. A
    /// non-error instance always ends with an empty ErrorMessage, and any message passed with it is
    /// dropped.
    /// </summary>
    private Error(bool isError, string? errorMsg = null, Exception? e = null, string? warningMsg = null)
    {
        ErrorMessage = string.Empty;
        WarningMessage = warningMsg ?? string.Empty;

        if (isError)
        {
            if (string.IsNullOrEmpty(errorMsg))
            {
                if (e is null)
                    throw new ArgumentException("Error requires either error message or exception");

                ErrorMessage = e.Message;
            }
            else if (e is not null)
            {
                // When both a message and an exception are given, they are joined with a space,
                // e.g. "Load failed" and "timeout" become "Load failed timeout".
                ErrorMessage = $"{errorMsg} {e.Message}";
            }
            else
            {
                ErrorMessage = errorMsg;
            }
        }

        Exception = e;
    }

    /// <summary>
    /// Error state comes from ErrorMessage alone, so a warning-only instance counts as success.
    /// </summary>
    public bool IsError => !string.IsNullOrEmpty(ErrorMessage);
    public bool HasWarnings => !string.IsNullOrEmpty(WarningMessage);
    public string ErrorMessage { get; }
    public string WarningMessage { get; }
    public Exception? Exception { get; }
    public bool IsSuccess => !IsError;

    // Implicit conversion to boolean for use in if statements. Enables "if (error)" and "if (!error)" syntax.
    public static bool operator true(Error error) => error.IsError;
    /// <summary>
    /// Together with operator true, this lets "if (error)" and the short-circuit "error || other"
    /// compile against Error.
    /// </summary>
    public static bool operator false(Error error) => error.IsSuccess;
    public static implicit operator bool(Error error) => error.IsError;

    /// <summary>
    /// Creates a success result with no error
    /// </summary>
    public static Error None() => new(false);

    /// <summary>
    /// Creates a failure with optional exception details
    /// </summary>
    public static Error Failure(string errorMsg, Exception? e = null, string? warningMsg = null)
        => new(true, errorMsg, e, warningMsg);

    /// <summary>
    /// Creates a failure caused by an exception, with optional context message
    /// </summary>
    public static Error Failure(Exception e, string? errorMsg = null)
        => new(true, errorMsg, e, null);

    /// <summary>
    /// This copies the source's message, exception and warning. It throws if the source has neither
    /// an error message nor an exception, as with a warning or None.
    /// </summary>
    public static Error Failure(Error error)
        => new(true, error.ErrorMessage, error.Exception, error.WarningMessage);

    /// <summary>
    /// Creates a warning with the specified message
    /// </summary>
    public static Error Warning(string warningMsg)
        => new(false, null, null, warningMsg);

    public override string ToString()
    {
        var exceptionMsg = string.Empty;

        // Where ErrorMessage already holds the exception text, that text appears twice in the
        // output.
        if (Exception != null)
            exceptionMsg = $": {Exception.Message}";

        if (IsError)
            return ErrorMessage + exceptionMsg;
        if (HasWarnings)
            return WarningMessage + exceptionMsg;

        return string.Empty;
    }

    private class ErrorInfo(Exception exception, string errorMessage)
    {
        public string ErrorMessage { get; } = errorMessage;
        public Exception Exception { get; } = exception;
    }
}
