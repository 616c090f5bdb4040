using System;
using Microsoft.Extensions.Logging;

namespace TEMImage.Shared.Attributes;

/// <summary>
/// Marks a method whose failures are logged at <see cref="Level"/> before they reach the caller.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class LogsExceptionAttribute(LogLevel level = LogLevel.Error) : Attribute
{
    public LogLevel Level { get; } = level;
}
