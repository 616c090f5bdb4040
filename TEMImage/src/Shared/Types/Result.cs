using System;

namespace TEMImage.Shared.Types;

/// <summary>
/// Type alias for Result&lt;TValue, string&gt; for backward compatibility
/// </summary>
/// <typeparam name="TValue">The type of the success value.</typeparam>
public class Result<TValue> : Result<TValue, string>
{
    /// <summary>
    /// The string message type lets a bare string become a failure through the implicit operator
    /// below. As a result, a Result&lt;string&gt; is ambiguous between the value and message
    /// conversions.
    /// </summary>
    private Result(ResultStatus status, TValue? value, string? message)
        : base(status, value, message) { }

    /// <summary>
    /// Creates a success result
    /// </summary>
    public static new Result<TValue> Success(TValue value, string? message = null)
        => new(ResultStatus.Success, value, message);

    /// <summary>
    /// Creates a failure result
    /// </summary>
    public static new Result<TValue> Failure(string message, TValue? value = default)
        => new(ResultStatus.Failure, value, message);

    /// <summary>
    /// Creates a warning result
    /// </summary>
    public static new Result<TValue> Warning(string message, TValue? value = default)
        => new(ResultStatus.Warning, value, message);

    /// <summary>
    /// Implicit conversion from value to success result
    /// </summary>
    public static implicit operator Result<TValue>(TValue value)
        => Success(value);

    /// <summary>
    /// Implicit conversion from message to failure result
    /// </summary>
    public static implicit operator Result<TValue>(string message)
        => Failure(message);
}

/// <summary>
/// Result that provides error/warning results and success values with status information
/// </summary>
/// <typeparam name="TSuccess">The success value type.</typeparam>
/// <typeparam name="TMessage">The warning/error message type.</typeparam>
public class Result<TSuccess, TMessage>
{
    protected Result(ResultStatus status, TSuccess? value, TMessage? message)
    {
        Status = status;
        Value = value;
        Message = message;
    }

    public ResultStatus Status { get; }
    public TSuccess? Value { get; }
    public TMessage? Message { get; }

    /// <summary>
    /// Creates a success result
    /// </summary>
    public static Result<TSuccess, TMessage> Success(TSuccess value)
        => new(ResultStatus.Success, value, default);

    /// <summary>
    /// Creates a failure result
    /// </summary>
    public static Result<TSuccess, TMessage> Failure(TMessage message, TSuccess? value = default)
        => new(ResultStatus.Failure, value, message);

    /// <summary>
    /// Creates a warning result
    /// </summary>
    public static Result<TSuccess, TMessage> Warning(TMessage message, TSuccess? value = default)
        => new(ResultStatus.Warning, value, message);

    /// <summary>
    /// Gets whether this result is a success
    /// </summary>
    public bool IsSuccess => Status == ResultStatus.Success;

    /// <summary>
    /// Gets whether this result is a failure (error)
    /// </summary>
    public bool IsFailure => Status == ResultStatus.Failure;

    /// <summary>
    /// Gets whether this result is a warning
    /// </summary>
    public bool IsWarning => Status == ResultStatus.Warning;

    /// <summary>
    /// Gets whether this result has a value
    /// </summary>
    public bool HasValue => Value is not null;

    /// <summary>
    /// Gets the error message if this is a failure
    /// </summary>
    public TMessage? Error() => IsFailure ? Message : default;

    /// <summary>
    /// Gets the warning message if this is a warning
    /// </summary>
    public TMessage? AsMessage() => (IsFailure || IsWarning) ? Message : default;

    /// <summary>
    /// Gets the success value or throws if this is a failure or has no value
    /// </summary>
    public TSuccess ToValue()
    {
        // Warnings are allowed through, as long as they carry a value.
        if (IsFailure)
            throw new InvalidOperationException("Cannot convert failure result to value");

        // Failure and Warning default their value to null, so a non-failure result can still throw
        // here.
        if (Value is null)
            throw new InvalidOperationException("Result has no value");

        return Value;
    }

    /// <summary>
    /// Maps the success value to a new type
    /// </summary>
    public Result<TNewValue, TMessage> MapValue<TNewValue>(Func<TSuccess, TNewValue> mapper)
        => new(Status, Value is null ? default : mapper(Value), Message);

    /// <summary>
    /// Maps the message to a new type
    /// </summary>
    public Result<TSuccess, TNewMessage> MapMessage<TNewMessage>(Func<TMessage, TNewMessage> mapper)
        => new(Status, Value, Message is null ? default : mapper(Message));

    /// <summary>
    /// Implicit conversion from value to success result
    /// </summary>
    public static implicit operator Result<TSuccess, TMessage>(TSuccess value)
        => Success(value);

    /// <summary>
    /// The cast to object lets the "No message" fallback work whatever the message type is.
    /// </summary>
    public override string ToString() => $"{Status}: {Message ?? (object?)"No message"} (Value: {Value})";
}
