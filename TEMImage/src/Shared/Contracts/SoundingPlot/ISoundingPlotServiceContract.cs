using TEMImage.Shared.Types;

namespace TEMImage.Shared.Contracts.SoundingPlot;

/// <summary>
/// Stations and raw rows are addressed by id arrays; a null moment leaves the moment type
/// unspecified.
/// </summary>
public interface ISoundingPlotServiceContract
{
    // === Plot Station modes ===
    Task OpenForStationsAsync(int projectId, long[] stationIds, MomentType? moment = null);
    /// <summary>
    /// Related station ids are optional alongside the raw row ids.
    /// </summary>
    Task OpenForRawAsync(int projectId, long[] rawDataIds, long[]? relatedStationIds, MomentType? moment = null);

    // === Multi-select update ===
    Task<bool> TryUpdateSelectionAsync(int projectId, long[] stationIds, MomentType? moment = null);
    /// <summary>
    /// The Try variants return a bool so the caller can tell whether the selection was updated.
    /// </summary>
    Task<bool> TryUpdateRawSelectionAsync(int projectId, long[] rawDataIds, long[]? relatedStationIds, MomentType? moment = null);

    // === Selection lifecycle (called by Data Studio map) ===
    // Returns true if the dialog's selection list became empty and the dialog was hidden.
    Task<bool> TryClearSelectionAsync(
        int projectId,
        long[] stationIds,
        long[] rawDataIds);

    // === Line mode ===
    Task OpenForLineAsync(int projectId, int lineNumber, MomentType? moment = null);

    // === Lupus Inversion data-fit overlay ===
    // Backing fetch (per-station predicted/observed columns) lives in
    // Lupus3d.Database.Inversion and renders through the same standard / late
    // / TOT / DualFit switcher as live stations. Use Try* if the caller has
    // a fallback path (e.g. the legacy CommandPlotFit lastPlot replay) to
    // attempt when the inversion isn't in the supported kind list.
    Task ShowModelDataFitAsync(int projectId, long modelId, MomentType? moment = null);
    /// <summary>
    /// A false result lets the caller run its fallback path.
    /// </summary>
    Task<bool> TryShowModelDataFitAsync(int projectId, long modelId, MomentType? moment = null);

    // Multi-model overlay. Loads each model's data fit and stacks their
    // visible curves on the data plots in the order given (first model gets
    // the standard plot colors; subsequent models cycle through CurveColor2..5
    // suites). Re-invokable: clears any prior inversion overlay first. The
    // Try* variant mirrors the single-model fallback semantics.
    Task ShowModelDataFitsAsync(int projectId, long[] modelIds, MomentType? moment = null);
    /// <summary>
    /// Models are drawn in array order, so the first id gets the standard colours.
    /// </summary>
    Task<bool> TryShowModelDataFitsAsync(int projectId, long[] modelIds, MomentType? moment = null);
}
