/*
 * Provides dev-tool commands that deliberately raise unhandled exceptions in different contexts
 * and that write test log entries at each severity through the injected logger. The async void,
 * threading timer and task cases go through ExceptionTestingHelper, and the UI-thread case throws
 * directly. Each logging command builds a timestamped id and logs it, with or without an attached
 * exception. It then shows the same id in LastLogMessage so the matching entry can be found in the
 * log output.
 */
using System;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using MITEVEX.Core.Utilities;
using MITEVEX.ViewModels.ViewModels.DevTools;

namespace BriveZa.DevTools.ViewModels;


[DevToolName("Exception Testing")]
public partial class DevToolsExceptionTestingViewModel(ILogger logger) : DevToolViewModelBase
{
    public override bool ShowAsDialog => false;
    [ObservableProperty]
    public partial string? LastLogMessage { get; set; }


    [RelayCommand]
    private void ExceptionInAsyncVoid()
    {
        ExceptionTestingHelper.ThrowUnhandledExceptionFromAsyncVoid();
    }

    [RelayCommand]
    private void ExceptionInTimer()
    {
        ExceptionTestingHelper.ThrowUnhandledExceptionInThreadingTimer();
    }

    [RelayCommand]
    private void ExceptionOnMainThread()
    {
        // Nothing in this class catches this exception, so it propagates out of the command on
        // whichever thread invoked it.
        throw new Exception("This method illustrates what happens when an exception is thrown on the UI thread and not handled.");
    }

    [RelayCommand]
    private void ExceptionInTaskRun()
    {
        ExceptionTestingHelper.ThrowUnhandledExceptionInTask();
    }


    [RelayCommand]
    private void LogCriticalMessage()
    {
        // The id uses local time to the millisecond: at 14:05:09.123 it yields
        // CRIT-MSG-140509-123, and two clicks within the same millisecond produce the same id.
        var uniqueId = $"CRIT-MSG-{DateTime.Now:HHmmss-fff}";
        // The id is passed as the UniqueId template argument instead of being interpolated, so
        // structured-logging providers can record it as a named property.
        logger.LogCritical("Critical message: {UniqueId}", uniqueId);
        // This line runs only after the log call returns without throwing.
        LastLogMessage = $"LogCritical called: {uniqueId}";
    }

    [RelayCommand]
    private void LogCriticalException()
    {
        var uniqueId = $"CRIT-EX-{DateTime.Now:HHmmss-fff}";
        // The exception is built but never thrown, so it has no stack trace; only its type and
        // message reach the log.
        logger.LogCritical(
                new InvalidOperationException("Test critical exception"),
                "Critical exception: {UniqueId}", uniqueId);
        LastLogMessage = $"LogCritical with Exception called: {uniqueId}";
    }

    [RelayCommand]
    private void LogDebugMessage()
    {
        var uniqueId = $"DEBUG-MSG-{DateTime.Now:HHmmss-fff}";
        // If the configured minimum level filters out Debug, nothing is written, but
        // LastLogMessage still reports the call.
        logger.LogDebug("Debug message: {UniqueId}", uniqueId);
        LastLogMessage = $"LogDebug called: {uniqueId}";
    }

    [RelayCommand]
    private void LogDebugException()
    {
        var uniqueId = $"DEBUG-EX-{DateTime.Now:HHmmss-fff}";
        logger.LogDebug(
                new InvalidOperationException("Test debug exception"),
                "Debug exception: {UniqueId}", uniqueId);
        LastLogMessage = $"LogDebug with Exception called: {uniqueId}";
    }

    [RelayCommand]
    private void LogErrorMessage()
    {
        var uniqueId = $"ERR-MSG-{DateTime.Now:HHmmss-fff}";
        logger.LogError("Error message: {UniqueId}", uniqueId);
        LastLogMessage = $"LogError called: {uniqueId}";
    }

    [RelayCommand]
    private void LogErrorException()
    {
        var uniqueId = $"ERR-EX-{DateTime.Now:HHmmss-fff}";
        logger.LogError(
                new InvalidOperationException("Test error exception"),
                "Error exception: {UniqueId}", uniqueId);
        LastLogMessage = $"LogError with Exception called: {uniqueId}";
    }

    [RelayCommand]
    private void LogInformationMessage()
    {
        var uniqueId = $"INFO-MSG-{DateTime.Now:HHmmss-fff}";
        logger.LogInformation("Information message: {UniqueId}", uniqueId);
        LastLogMessage = $"LogInformation called: {uniqueId}";
    }

    [RelayCommand]
    private void LogInformationException()
    {
        var uniqueId = $"INFO-EX-{DateTime.Now:HHmmss-fff}";
        logger.LogInformation(
                new InvalidOperationException("Test information exception"),
                "Information exception: {UniqueId}", uniqueId);
        LastLogMessage = $"LogInformation with Exception called: {uniqueId}";
    }

    [RelayCommand]
    private void LogTraceMessage()
    {
        var uniqueId = $"TRACE-MSG-{DateTime.Now:HHmmss-fff}";
        // Trace is the lowest log level, so a minimum-level filter drops this entry before any
        // other.
        logger.LogTrace("Trace message: {UniqueId}", uniqueId);
        LastLogMessage = $"LogTrace called: {uniqueId}";
    }

    [RelayCommand]
    private void LogTraceException()
    {
        var uniqueId = $"TRACE-EX-{DateTime.Now:HHmmss-fff}";
        logger.LogTrace(
                new InvalidOperationException("Test trace exception"),
                "Trace exception: {UniqueId}", uniqueId);
        LastLogMessage = $"LogTrace with Exception called: {uniqueId}";
    }

    [RelayCommand]
    private void LogWarningMessage()
    {
        var uniqueId = $"WARN-MSG-{DateTime.Now:HHmmss-fff}";
        logger.LogWarning("Warning message: {UniqueId}", uniqueId);
        LastLogMessage = $"LogWarning called: {uniqueId}";
    }

    [RelayCommand]
    private void LogWarningException()
    {
        var uniqueId = $"WARN-EX-{DateTime.Now:HHmmss-fff}";
        // Every level uses the same id scheme: MSG marks the plain variant and EX marks the
        // variant with an attached exception.
        logger.LogWarning(
                new InvalidOperationException("Test warning exception"),
                "Warning exception: {UniqueId}", uniqueId);
        LastLogMessage = $"LogWarning with Exception called: {uniqueId}";
    }
}
