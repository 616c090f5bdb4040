/*
 * Each built-in kind gets a string overload, which fills the toast's message, and an object
 * overload, which fills its content; both forward to the matching IToastService.Show overload and
 * return its request id. The id comes second here, ahead of onClick and state, while Show takes it
 * after them, so each call reorders the arguments. Severity is never passed and stays null, which
 * in ToastService means an update of an existing id keeps the live toast's severity.
 */
namespace MITEVEX.Core.ViewModels.Services.Toasts;

/// <summary>
/// Provides convenience shortcuts over <see cref="IToastService.Show(ToastKind,string,System.Action{object?}?,object?,string?,ToastSeverity?)"/>
/// for the built-in <see cref="ToastKind"/>s, so callers needn't reference the kind type at
/// each use site.
/// </summary>
public static class ToastServiceExtensions
{
    /// <summary>
    /// With ToastService as the target, a null message makes Show throw ArgumentNullException on
    /// the calling thread.
    /// </summary>
    public static string Fill(this IToastService toasts, string message, string? id = null, Action<object?>? onClick = null, object? state = null)
        => toasts.Show(ToastKind.Fill, message, onClick, state, id);

    /// <summary>
    /// Chosen when the argument's static type is object or any non-string type, so a string held in
    /// an object variable becomes content, not message.
    /// </summary>
    public static string Fill(this IToastService toasts, object content, string? id = null, Action<object?>? onClick = null, object? state = null)
        => toasts.Show(ToastKind.Fill, content, onClick, state, id);

    public static string Info(this IToastService toasts, string message, string? id = null, Action<object?>? onClick = null, object? state = null)
        => toasts.Show(ToastKind.Info, message, onClick, state, id);

    public static string Info(this IToastService toasts, object content, string? id = null, Action<object?>? onClick = null, object? state = null)
        => toasts.Show(ToastKind.Info, content, onClick, state, id);

    public static string Success(this IToastService toasts, string message, string? id = null, Action<object?>? onClick = null, object? state = null)
        => toasts.Show(ToastKind.Success, message, onClick, state, id);

    public static string Success(this IToastService toasts, object content, string? id = null, Action<object?>? onClick = null, object? state = null)
        => toasts.Show(ToastKind.Success, content, onClick, state, id);

    public static string Warning(this IToastService toasts, string message, string? id = null, Action<object?>? onClick = null, object? state = null)
        => toasts.Show(ToastKind.Warning, message, onClick, state, id);

    public static string Warning(this IToastService toasts, object content, string? id = null, Action<object?>? onClick = null, object? state = null)
        => toasts.Show(ToastKind.Warning, content, onClick, state, id);

    public static string Error(this IToastService toasts, string message, string? id = null, Action<object?>? onClick = null, object? state = null)
        => toasts.Show(ToastKind.Error, message, onClick, state, id);

    public static string Error(this IToastService toasts, object content, string? id = null, Action<object?>? onClick = null, object? state = null)
        => toasts.Show(ToastKind.Error, content, onClick, state, id);
}
