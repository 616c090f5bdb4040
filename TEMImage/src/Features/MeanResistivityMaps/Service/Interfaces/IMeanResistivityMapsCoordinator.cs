/*
 * Tracks the mean-resistivity layers on display, the selected layer and the active grid set. It
 * raises events as these change, as progress text arrives, and as grid sets are created or saved.
 */
using TEMImage.Features.MeanResistivityMaps.Domain.Entities;
using TEMImage.Features.MeanResistivityMaps.Service.Models;

namespace TEMImage.Features.MeanResistivityMaps.Service.Interfaces;

public interface IMeanResistivityMapsCoordinator
{
    event Action<IReadOnlyList<MeanResistivityMapLayer>>? LayersChanged;
    event Action<MeanResistivityMapLayer>? SelectedLayerChanged;
    event Action<string>? ProgressChanged;
    event Action<long>? GridSetCreated;
    event Action<long, MeanResistivityGridPayload>? GridSetSaved;

    IReadOnlyList<MeanResistivityMapLayer> Layers { get; }
    MeanResistivityMapLayer? SelectedLayer { get; }
    long? ActiveGridSetId { get; }

    /// <summary>
    /// These three calls address an operation by inversion run id plus an optional grid set id.
    /// </summary>
    bool TryShowProgressWindow(long inversionRunId, long? gridSetId = null);
    bool HasActiveOperation(long inversionRunId, long? gridSetId = null);
    void RequestCancel(long inversionRunId, long? gridSetId = null);

    /// <summary>
    /// Shows a given payload as the layers of a grid set; the bool reports the outcome.
    /// </summary>
    Task<bool> LoadSavedGridAsync(
        long inversionRunId,
        long gridSetId,
        MeanResistivityGridPayload payload,
        CancellationToken ct = default);

    void NotifyColorScaleChanged();
    void SelectLayer(int layerIndex);
    void Clear();
    /// <summary>
    /// Clears just one grid set by id; Clear takes no id.
    /// </summary>
    void ClearGridSet(long gridSetId);
}
