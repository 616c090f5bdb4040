using TEMImage.Shared.Types;

namespace TEMImage.Features.Projects.Domain.Entities;

/// <summary>
/// Snapshot of a running inversion for display; progress is CurrentIteration out of
/// MaximumIterations.
/// </summary>
public record InversionInfo
{
    /// <summary>
    /// The inversion's process id is used for persistence of logs.
    /// </summary>
    public required long InversionId { get; init; }

    /// <summary>
    /// The display name of the inversion.
    /// </summary>
    public required string InversionName { get; init; }

    /// <summary>
    /// The operator readable status text of the inversion, useful to display what the process is doing now.
    /// </summary>
    public required string StatusText { get; init; }

    public required int CurrentIteration { get; init; }

    public required int MaximumIterations { get; init; }

    /// <summary>
    /// The list is shared by reference, so a with-copy still points to the same sections.
    /// </summary>
    public required List<PlotSection> Sections { get; init; }

    public required ProcessState State { get; init; }
}
