namespace TEMImage.Shared.Events.Events.MeanResistivityMaps;

/// <summary>
/// Published to report progress of mean-resistivity-map node creation for a single inversion.
/// Subscribed by MeanResistivityMapsProgressViewModel.
/// </summary>
public sealed class MeanResistivityMapsProgressEvent(
    long inversionRunId,
    TEMImage.Shared.Types.ProcessState state,
    string statusText,
    double progressPercentage = 0,
    bool isIndeterminate = true,
    int currentLayer = 0,
    int totalLayers = 0,
    long? gridSetId = null)
    : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>The inversion whose map creation this event describes.</summary>
    public long InversionRunId { get; } = inversionRunId;

    /// <summary>The mean-resistivity-map grid-set whose creation this event describes. Null when not yet known or not applicable.</summary>
    public long? GridSetId { get; } = gridSetId;

    /// <summary>Current state of the creation process.</summary>
    public TEMImage.Shared.Types.ProcessState State { get; } = state;

    /// <summary>Current status message to display to the user.</summary>
    public string StatusText { get; } = statusText;

    /// <summary>Progress percentage (0-100) for non-indeterminate operations.</summary>
    public double ProgressPercentage { get; } = progressPercentage;

    /// <summary>True for operations with unknown progress (shows indeterminate animation only).</summary>
    public bool IsIndeterminate { get; } = isIndeterminate;

    /// <summary>Current layer being processed (0-based) for determinate mean calculation progress.</summary>
    public int CurrentLayer { get; } = currentLayer;

    /// <summary>Total layers in the model image.</summary>
    public int TotalLayers { get; } = totalLayers;
}
