/*
 * Events that report a project import: progress updates and the start of an import. Both are
 * immutable and set everything in the constructor.
 */
using System;

using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Events.Types;

namespace TEMImage.Shared.Events.Events.FileImport;

/// <summary>
/// Event for import progress updates
/// </summary>
public sealed class ImportProgressEvent : AppEventBase
{
    /// <summary>
    /// Progress is stored as given, with no range check. Every argument after message is optional
    /// and defaults to null.
    /// </summary>
    public ImportProgressEvent(bool isFinished, double progress, string message,
        object? batchInfo = null, string? projectName = null, long? projectId = null,
        string? workspaceScope = null)
    {
        IsFinished = isFinished;
        Progress = progress;
        Message = message;
        BatchInfo = batchInfo;
        ProjectName = projectName;
        ProjectId = projectId;
        WorkspaceScope = workspaceScope;
    }
    public bool IsFinished { get; }
    public double Progress { get; }
    public string Message { get; }
    /// <summary>
    /// Untyped, so subscribers must know what type the publisher passed.
    /// </summary>
    public object? BatchInfo { get; }
    public string? ProjectName { get; }
    public long? ProjectId { get; }
    public string? WorkspaceScope { get; }
}

/// <summary>
/// Event published when a project import operation starts
/// </summary>
public sealed class ImportStartedEvent : AppEventBase
{
    /// <summary>
    /// projectId may be null when the event is raised before the project has an id.
    /// </summary>
    public ImportStartedEvent(string projectName, DateTime createdAt, long? projectId = null)
    {
        ProjectName = projectName;
        CreatedAt = createdAt;
        ProjectId = projectId;
    }

    public string ProjectName { get; }
    public DateTime CreatedAt { get; }
    public long? ProjectId { get; }
}
