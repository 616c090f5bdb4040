using TEMImage.Shared.Types;

namespace TEMImage.Shared.Contracts.LupusInversion;

/// <summary>
/// A snapshot of one inversion job as the job manager reports it across features.
/// </summary>
public record InversionJobInfo
{
    public required long InversionId { get; init; }
    public required string InversionName { get; init; }
    public required string StatusText { get; init; }
    public required int CurrentIteration { get; init; }
    public required int MaximumIterations { get; init; }
    public required List<PlotSection> Sections { get; init; }
    public required ProcessState State { get; init; }
}
