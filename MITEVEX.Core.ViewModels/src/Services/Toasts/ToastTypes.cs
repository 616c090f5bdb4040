/*
 * Describes toast notifications. ToastKind is a value that holds a trimmed name, an optional
 * timeout, a priority and optional action text, and it comes with preset kinds. ToastKinds holds
 * lowercase name constants and turns a possibly null kind into a rebuilt value. ToastNotification
 * pairs an id and creation time with a request and duration that can be replaced later. Its limit
 * flag is derived from both the request and the duration. ToastScreenMargin carries four edge
 * distances.
 */
namespace MITEVEX.Core.ViewModels.Services.Toasts;

public readonly record struct ToastKind
{
    /// <summary>
    /// A null, empty or whitespace name throws ArgumentException. The name is stored trimmed, so "
    /// Order " becomes "Order". Action text that is only whitespace becomes null.
    /// </summary>
    public ToastKind(string name, TimeSpan? timeout = null, ToastPriority priority = ToastPriority.Low, string? actionText = null)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Toast kind name cannot be null or whitespace.", nameof(name));
        }

        Name = name.Trim();
        Timeout = timeout;
        Priority = priority;
        ActionText = string.IsNullOrWhiteSpace(actionText) ? null : actionText.Trim();
    }

    public string Name { get; }
    public TimeSpan? Timeout { get; }
    public ToastPriority Priority { get; }
    public string? ActionText { get; }

    public static ToastKind From(string name, TimeSpan? timeout = null, ToastPriority priority = ToastPriority.Low, string? actionText = null) =>
        new(name, timeout, priority, actionText);

    /// <summary>
    /// Each preset builds a new value on every read, and none of them sets a timeout. Record struct
    /// equality compares all four properties, so two reads of Fill compare equal.
    /// </summary>
    public static ToastKind Fill => new("Fill", priority: ToastPriority.Low, actionText: "More info");
    public static ToastKind Order => new("Order", priority: ToastPriority.Low);
    public static ToastKind Algo => new("Algo", priority: ToastPriority.Low);
    public static ToastKind Automation => new("Automation", priority: ToastPriority.High);
    public static ToastKind Info => new("Info", priority: ToastPriority.Low);
    public static ToastKind Success => new("Success", priority: ToastPriority.Low);
    public static ToastKind Warning => new("Warning", priority: ToastPriority.High);
    public static ToastKind Error => new("Error", priority: ToastPriority.High);

    public override string ToString() => Name;
}

/// <summary>
/// These constants are lowercase while the presets use capitalized names, so an ordinal comparison
/// of "fill" with ToastKind.Fill.Name is false.
/// </summary>
internal static class ToastKinds
{
    public const string Fill = "fill";
    public const string Order = "order";
    public const string Algo = "algo";
    public const string Automation = "automation";
    public const string Info = "info";
    public const string Success = "success";
    public const string Warning = "warning";
    public const string Error = "error";

    /// <summary>
    /// A null kind falls back to Info. Passing the fields back through the constructor applies the
    /// trim and whitespace rules again.
    /// </summary>
    public static ToastKind Normalize(ToastKind? kind)
    {
        var resolved = kind ?? ToastKind.Info;
        return new ToastKind(resolved.Name, resolved.Timeout, resolved.Priority, resolved.ActionText);
    }
}

public sealed partial class ToastNotification
{
    public ToastNotification(Guid id, ToastRequest request, TimeSpan? duration)
    {
        Id = id;
        Request = request;
        Duration = duration;
        // The creation time is recorded once in UTC and is not changed by Update.
        CreatedAt = DateTimeOffset.UtcNow;
    }

    public Guid Id { get; }
    public ToastRequest Request { get; private set; }
    public TimeSpan? Duration { get; private set; }
    /// <summary>
    /// A toast counts only when it has a duration and its request does not require interaction. A
    /// toast with no duration never counts.
    /// </summary>
    public bool CountsTowardLimit => HasTimeout && !Request.RequiresInteraction;
    /// <summary>
    /// A toast without a duration stays until it is dismissed.
    /// </summary>
    public bool HasTimeout => Duration is not null;
    public DateTimeOffset CreatedAt { get; }

    /// <summary>
    /// This replaces the request and duration but keeps Id and CreatedAt, so an updated toast keeps
    /// its original creation time.
    /// </summary>
    internal void Update(ToastRequest request, TimeSpan? duration)
    {
        Request = request;
        Duration = duration;
    }
}

public readonly record struct ToastScreenMargin(double Left, double Top, double Right, double Bottom);
