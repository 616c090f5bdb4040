/*
 * Test doubles for the utility tests. The logger keeps the text of each error it receives and
 * discards every other message. The converter works through fixed USDT rates given at
 * construction.
 */
using MITEVEX.Models;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Logging;
using MITEVEX.WebService.Models;

namespace MITEVEX.Utilities.Tests;

/// <summary>
/// Keeps the errors it is given; the program's logger lives in the engine.
/// </summary>
internal sealed class RecordingLogger : ILogger
{
    /// <summary>
    /// Filled by both Error overloads, Error_UI and LogErrorMessageOnce. Repeated messages are all
    /// kept, since nothing here de-duplicates them.
    /// </summary>
    public List<string> Errors { get; } = new();

    /// <summary>
    /// Never raised. SubscribeToLogEvents reports success without keeping the callback.
    /// </summary>
    public event EventHandler<SWLogEvent>? OnLog;
    public bool SubscribeToLogEvents(SWSubscribeType subscribe, Func<SWLogEvent, Task> callback) => true;
    public List<SWLogEvent> GetHistoricalLogEventArgs() => new();
    public List<SWAppFeedback> GetHistoricalAppFeedbackEventArgs() => new();
    public Task Debug(string message) => Task.CompletedTask;
    public Task Info(string message) => Task.CompletedTask;
    public Task Warn(string message) => Task.CompletedTask;
    public Task Error(string message, string callingMemberName = "") { Errors.Add(message); return Task.CompletedTask; }
    /// <summary>
    /// ToString keeps the exception type, message and stack trace in the recorded text.
    /// </summary>
    public Task Error(Exception exception, string callingMemberName = "") { Errors.Add(exception.ToString()); return Task.CompletedTask; }
    public Task Error_UI(Exception exception, string callingMemberName = "") => Error(exception, callingMemberName);
    public Task LogDebugMessageOnce(string message, object? o = null) => Task.CompletedTask;
    public Task LogInfoMessageOnce(string message, object? o = null) => Task.CompletedTask;
    public Task LogWarningMessageOnce(string message, object? o = null) => Task.CompletedTask;
    public Task LogErrorMessageOnce(string message, string callingMemberName = "") => Error(message, callingMemberName);
}

/// <summary>
/// Converts at fixed rates to and from USDT; the program's converter lives in the engine.
/// </summary>
internal sealed class FixedRateConverter : ITheCurrencyConverter
{
    /// <summary>
    /// Rates are in USDT per unit of each currency.
    /// </summary>
    private readonly Dictionary<string, decimal> _usdtPerUnit;

    public FixedRateConverter(Dictionary<string, decimal> usdtPerUnit) => _usdtPerUnit = usdtPerUnit;

    public Task<CurrencyConversion> ConvertCurrency(string fromCurrency, string toCurrency, decimal? value, ExchangeName exchangeName, ExchangeSite site) =>
        Task.FromResult(new CurrencyConversion
        {
            From = fromCurrency,
            To = toCurrency,
            Initialvalue = value,
            ReturnedValue = value * _usdtPerUnit[fromCurrency] / _usdtPerUnit[toCurrency],
        });
}
