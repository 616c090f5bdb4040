/*
 * Describes one toast to show: its kind, text or content, timing, severity and click behaviour,
 * set through init-only properties.
 */
namespace MITEVEX.Core.ViewModels.Services.Toasts;

/// <summary>
/// Requests a toast for the configured <see cref="ToastHostViewModel"/>.
/// </summary>
public sealed record ToastRequest
{
    public ToastKind Kind { get; init; } = ToastKind.Info;
    /// <summary>
    /// With no initializer this starts at the enum's zero value, while Kind defaults to Info.
    /// </summary>
    public ToastPriority Priority { get; init; }

    public string? Id { get; init; }

    public string? Title { get; init; }
    public string? Message { get; init; }
    public object? Content { get; init; }
    public TimeSpan? Duration { get; init; }
    public ToastSeverity? Severity { get; init; }
    public bool RequiresInteraction { get; init; }
    public string? ActionText { get; init; }
    public Action<object>? OnClick { get; init; }
    public object? State { get; init; }
}
