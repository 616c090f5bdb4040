/*
 * Carries a failed SQL execution's message, statement text, optional parameter summary and
 * optional error code to event handlers, each set once in the constructor.
 */
namespace TEMImager.Services;

/// <summary>
/// Event args for SQL execution errors
/// </summary>
public class SqlErrorEventArgs : EventArgs
{
    public string Message { get; }
    public string Sql { get; }
    public string? ParameterSummary { get; }
    /// <summary>
    /// Null when the caller passes no error code.
    /// </summary>
    public int? ErrorCode { get; }
    
    public SqlErrorEventArgs(string message, string sql, string? parameterSummary, int? errorCode)
    {
        Message = message;
        Sql = sql;
        ParameterSummary = parameterSummary;
        ErrorCode = errorCode;
    }
}
