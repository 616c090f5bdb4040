namespace TEMImage.Shared.Events.Events.Projects;

/// <summary>
/// Published when the user toggles a model-version node's visibility checkbox.
/// </summary>
public sealed class ModelNodeVisibilityChangedEvent(
    long   inversionRunId,
    string modelNodeName,
    bool   isVisible,
    bool   zoomToPoints = false) : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>The inversion run whose model node visibility changed.</summary>
    public long InversionRunId { get; } = inversionRunId;

    /// <summary>Name of the model node being toggled.</summary>
    public string ModelNodeName { get; } = modelNodeName;

    /// <summary>New visibility state.</summary>
    public bool IsVisible { get; } = isVisible;

    /// <summary>True when visibility was toggled via the show-all checkbox and the map should zoom to show all nodes.</summary>
    public bool ZoomToPoints { get; } = zoomToPoints;
}
