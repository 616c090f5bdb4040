/*
 * Shows toasts from text or arbitrary content and returns a string id, which later calls use to
 * change severity or dismiss. An id, a severity, an onClick callback and a state object are
 * optional.
 */
using System;

namespace MITEVEX.Core.ViewModels.Services.Toasts;

public interface IToastService
{
    string Show(ToastKind kind, string content, Action<object?>? onClick = null, object? state = null, string? id = null, ToastSeverity? severity = null);
    string Show(ToastKind kind, object content, Action<object?>? onClick = null, object? state = null, string? id = null, ToastSeverity? severity = null);
    void UpdateSeverity(string id, ToastSeverity? severity);
    void Dismiss(string id);
    void DismissAll();
    event EventHandler? SettingsRequested;

    void ResetPlacement();
}
