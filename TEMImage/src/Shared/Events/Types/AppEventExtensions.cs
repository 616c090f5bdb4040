using System.Runtime.CompilerServices;

namespace TEMImage.Shared.Events.Types;

/// <summary>
/// Call before Raise; because the first stamp wins, these values replace the ones Raise would fill
/// in.
/// </summary>
public static class AppEventExtensions
{
    /// <summary>
    /// Adds optional source metadata to an event when explicit tracing is enabled.
    /// </summary>
    public static TEvent WithMetadata<TEvent>(
        this TEvent @event,
        object? source = null,
        [CallerMemberName] string? sourceMember = null,
        [CallerFilePath] string? sourceFilePath = null,
        [CallerLineNumber] int sourceLine = 0)
        where TEvent : AppEventBase
    {
        @event.StampSourceMetadata(source, sourceMember, sourceFilePath, sourceLine);
        return @event;
    }

}
