/*
 * Enumerations for toast severity, priority and on-screen placement.
 */
namespace MITEVEX.Core.ViewModels.Services.Toasts;

public enum ToastSeverity
{
    Info,
    Success,
    Warning,
    Error,
    Barney
}

public enum ToastPriority
{
    Low,
    High
}

public enum ToastPlacement
{
    TopCenter,
    TopRight,
    BottomRight,
    BottomCenter
}
