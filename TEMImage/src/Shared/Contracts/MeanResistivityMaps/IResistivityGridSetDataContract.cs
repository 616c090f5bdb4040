namespace TEMImage.Shared.Contracts.MeanResistivityMaps;

/// <summary>
/// Grid set storage and display for an inversion run; the display-clearing methods leave the
/// database unchanged, while DeleteGridSetAsync removes rows.
/// </summary>
public interface IResistivityGridSetDataContract
{
    Task<IReadOnlyList<ResistivityGridSetSummaryDto>> GetGridSetSummariesAsync(long inversionRunId);
    /// <summary>Loads a saved ResistivityGridSet and adds it to the persistent map layer stack.</summary>
    Task LoadAndDisplayGridSetAsync(long inversionRunId, long gridSetId, CancellationToken ct = default);
    /// <summary>
    /// A null result means no export result was produced.
    /// </summary>
    Task<ResistivityGridSetGisExportResultDto?> ExportGridSetToGisAsync(
        long inversionRunId,
        long gridSetId,
        string outputPngPath,
        CancellationToken ct = default);
    /// <summary>
    /// GeoTIFF variant of the GIS export; a null result likewise means no export result.
    /// </summary>
    Task<ResistivityGridSetGisExportResultDto?> ExportGridSetToGeoTiffAsync(
        long inversionRunId,
        long gridSetId,
        string outputTiffPath,
        CancellationToken ct = default);
    /// <summary>Clears rasters loaded from Mean Resistivity grid sets (display only; database unchanged).</summary>
    void ClearDisplay();
    /// <summary>Clears one grid set's map layer (display only; database unchanged).</summary>
    void ClearDisplay(long gridSetId);
    /// <summary>Deletes a grid set from the database and clears its map layer.</summary>
    Task<bool> DeleteGridSetAsync(long gridSetId);
    /// <summary>Fires when a new grid set is created on the currently-active inversion run.</summary>
    event Action<long>? GridSetCreated;
}
