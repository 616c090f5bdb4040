namespace TEMImage.Shared.Events.Types;

/// <summary>
/// Base class for all application events.
/// </summary>
public abstract class AppEventBase
{
    /// <summary>
    /// Optional metadata about the event source (type name).
    /// </summary>
    public string? SourceType
    {
        get;
        private set;
    }

    /// <summary>
    /// Optional metadata about the calling member (method name).
    /// </summary>
    public string? SourceMember
    {
        get;
        private set;
    }

    /// <summary>
    /// Optional metadata about the call site file path.
    /// </summary>
    public string? SourceFilePath
    {
        get;
        private set;
    }

    /// <summary>
    /// Optional metadata about the call site line number.
    /// </summary>
    public int? SourceLine
    {
        get;
        private set;
    }

    private bool HasSourceMetadata
    {
        get;
        set;
    }

    /// <summary>
    /// Only the first stamp counts, so metadata set explicitly through WithMetadata is not
    /// overwritten later by Raise.
    /// </summary>
    internal void StampSourceMetadata(object? source, string? sourceMember, string? sourceFilePath, int sourceLine)
    {
        if (HasSourceMetadata)
        {
            return;
        }

        // The full name of the runtime type is recorded, not the declared type, and a null source
        // gives a null type.
        SourceType = source?.GetType().FullName;
        SourceMember = sourceMember;
        SourceFilePath = sourceFilePath;
        SourceLine = sourceLine;
        HasSourceMetadata = true;
    }

    /// <summary>
    /// Same first-wins rule as the object overload, for callers that already have the type name.
    /// </summary>
    internal void StampSourceMetadata(string? sourceType, string? sourceMember, string? sourceFilePath, int sourceLine)
    {
        if (HasSourceMetadata)
        {
            return;
        }

        SourceType = sourceType;
        SourceMember = sourceMember;
        SourceFilePath = sourceFilePath;
        SourceLine = sourceLine;
        HasSourceMetadata = true;
    }

    /// <summary>
    /// Unique identifier for this event instance.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>
    /// Timestamp when the event was created (UTC).
    /// </summary>
    public DateTimeOffset Timestamp { get; } = DateTimeOffset.UtcNow;
}
