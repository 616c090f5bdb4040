using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Shared.Contracts.MeanResistivityMaps;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Features.Projects.Service;

/// <summary>
/// Adapts the feature-agnostic <see cref="IResistivityGridSetDataContract"/> to
/// the Projects-local <see cref="IResistivityGridSetPort"/>.
/// </summary>
public sealed class ResistivityGridSetPortAdapter : IResistivityGridSetPort
{
    /// <summary>
    /// Wraps the grid-set data contract, re-raises its creation event and turns model-unit setting
    /// changes into DisplayUnitChanged.
    /// </summary>
    private readonly IResistivityGridSetDataContract _contract;
    private readonly ISettingReader<ModelUnitSettings> _modelUnitSettings;
    /// <summary>
    /// Kept so the settings subscription stays alive, but this class never disposes it, so it lasts
    /// as long as the settings reader.
    /// </summary>
    private readonly System.IDisposable _modelUnitSubscription;

    /// <inheritdoc cref="IResistivityGridSetPort.GridSetCreated"/>
    public event System.Action<long>? GridSetCreated;

    /// <inheritdoc cref="IResistivityGridSetPort.DisplayUnitChanged"/>
    public event System.Action? DisplayUnitChanged;

    /// <summary>Initializes a new instance of the <see cref="ResistivityGridSetPortAdapter"/> class.</summary>
    /// <param name="contract">The feature-agnostic grid-set data contract.</param>
    /// <param name="modelUnitSettings">Model-unit settings reader whose changes re-fire <see cref="DisplayUnitChanged"/>.</param>
    public ResistivityGridSetPortAdapter(IResistivityGridSetDataContract contract,
        ISettingReader<ModelUnitSettings> modelUnitSettings)
    {
        _contract = contract;
        _modelUnitSettings = modelUnitSettings;
        // Re-raised without a sender so Projects listeners only depend on the port's Action<long>
        // signature.
        _contract.GridSetCreated += id => GridSetCreated?.Invoke(id);
        _modelUnitSubscription = modelUnitSettings.SubscribeModelUnitChanged(_ =>
            DisplayUnitChanged?.Invoke());
    }

    /// <inheritdoc cref="IResistivityGridSetPort.DisplayUnit"/>
    public TEMImage.Shared.Types.ModelUnit DisplayUnit => _modelUnitSettings.CurrentModelUnit();

    /// <summary>
    /// Tracks which grid sets this adapter asked to display. It is updated before each contract
    /// call, so a failed load still leaves the id recorded, and nothing in this class reads it.
    /// </summary>
    private readonly HashSet<long> _displayedGridSetIds = new();

    /// <summary>
    /// Retrieves lightweight summaries of all grid sets for the specified inversion run by
    /// delegating to <see cref="IResistivityGridSetDataContract.GetGridSetSummariesAsync"/>.
    /// </summary>
    /// <param name="inversionRunId">
    /// The Projects-level inversion run identifier.
    /// </param>
    /// <returns>
    /// A read-only list of <see cref="ResistivityGridSetInfo"/> records, one per grid set
    /// returned by the contract.
    /// </returns>
    public async Task<IReadOnlyList<ResistivityGridSetInfo>> GetSummariesAsync(long inversionRunId)
    {
        // Converts each DTO to the Projects-side record, preserving order; an empty result gives
        // an empty list.
        IReadOnlyList<ResistivityGridSetSummaryDto> dtos = await _contract.GetGridSetSummariesAsync(inversionRunId);
        return dtos.Select(d => new ResistivityGridSetInfo(d.Id, d.InversionRunId, d.Name, d.CreatedUtc)).ToList();
    }

    /// <summary>
    /// Loads and displays the specified grid set by delegating to
    /// <see cref="IResistivityGridSetDataContract.LoadAndDisplayGridSetAsync"/>.
    /// </summary>
    /// <param name="inversionRunId">
    /// The Projects-level inversion run identifier.
    /// </param>
    /// <param name="gridSetId">
    /// The unique identifier of the grid set to load and display.
    /// </param>
    /// <param name="ct">
    /// Cancellation token forwarded to the underlying contract call.
    /// </param>
    /// <returns>
    /// A task that completes when the contract call has completed.
    /// </returns>
    public async Task LoadAndDisplayAsync(long inversionRunId, long gridSetId, CancellationToken ct = default)
    {
        // Added first, so the id is recorded even if the load later throws or is cancelled.
        _displayedGridSetIds.Add(gridSetId);
        await _contract.LoadAndDisplayGridSetAsync(inversionRunId, gridSetId, ct);
    }

    /// <summary>
    /// Exports the specified grid set for GIS use
    /// by delegating to <see cref="IResistivityGridSetDataContract.ExportGridSetToGisAsync"/>.
    /// </summary>
    /// <param name="inversionRunId">
    /// The Projects-level inversion run identifier.
    /// </param>
    /// <param name="gridSetId">
    /// The unique identifier of the grid set to export.
    /// </param>
    /// <param name="outputPngPath">
    /// Path for the output PNG file.
    /// </param>
    /// <param name="ct">
    /// Cancellation token forwarded to the underlying export operation.
    /// </param>
    /// <returns>
    /// A <see cref="ResistivityGridSetGisExportResult"/> with the layer count and written files.
    /// </returns>
    public async Task<ResistivityGridSetGisExportResult> ExportToGisAsync(long inversionRunId, long gridSetId,
        string outputPngPath, CancellationToken ct = default)
    {
        ResistivityGridSetGisExportResultDto dto =
            await _contract.ExportGridSetToGisAsync(inversionRunId, gridSetId, outputPngPath, ct);
        // Only the layer count and file list are carried over; any other DTO fields are dropped.
        return new ResistivityGridSetGisExportResult(dto.LayerCount, dto.Files);
    }

    /// <summary>
    /// Exports the specified grid set as a GeoTiff by delegating to
    /// <see cref="IResistivityGridSetDataContract.ExportGridSetToGeoTiffAsync"/>.
    /// </summary>
    /// <param name="inversionRunId">
    /// The Projects-level inversion run identifier.
    /// </param>
    /// <param name="gridSetId">
    /// The unique identifier of the grid set to export.
    /// </param>
    /// <param name="outputTiffPath">
    /// Path for the output GeoTiff file.
    /// </param>
    /// <param name="ct">
    /// Cancellation token forwarded to the underlying export operation.
    /// </param>
    /// <returns>
    /// A <see cref="ResistivityGridSetGisExportResult"/> with the layer count and written files.
    /// </returns>
    public async Task<ResistivityGridSetGisExportResult> ExportToGeoTiffAsync(long inversionRunId, long gridSetId,
        string outputTiffPath, CancellationToken ct = default)
    {
        ResistivityGridSetGisExportResultDto dto =
            await _contract.ExportGridSetToGeoTiffAsync(inversionRunId, gridSetId, outputTiffPath, ct);
        return new ResistivityGridSetGisExportResult(dto.LayerCount, dto.Files);
    }

    /// <summary>
    /// Removes all currently loaded grid set map layers from the rendering surface
    /// by delegating to <see cref="IResistivityGridSetDataContract.ClearDisplay()"/>.
    /// </summary>
    public void ClearDisplay()
    {
        // The local set is cleared before the contract call, so if the call throws, the set is
        // already empty.
        _displayedGridSetIds.Clear();
        _contract.ClearDisplay();
    }

    /// <summary>
    /// Removes the map layer for a single grid set by delegating to
    /// <see cref="IResistivityGridSetDataContract.ClearDisplay(long)"/>.
    /// </summary>
    /// <param name="gridSetId">The unique identifier of the grid set to remove.</param>
    public void ClearDisplay(long gridSetId)
    {
        // Removing an id that was never displayed is a no-op for the HashSet.
        _displayedGridSetIds.Remove(gridSetId);
        _contract.ClearDisplay(gridSetId);
    }

    /// <summary>
    /// Deletes a grid set by delegating to
    /// <see cref="IResistivityGridSetDataContract.DeleteGridSetAsync"/>.
    /// </summary>
    /// <param name="gridSetId">
    /// The unique identifier of the grid set to delete.
    /// </param>
    /// <returns>
    /// <c>true</c> when the grid set was deleted; otherwise <c>false</c>.
    /// </returns>
    public async Task<bool> DeleteAsync(long gridSetId)
    {
        bool removed = await _contract.DeleteGridSetAsync(gridSetId);
        // The id is dropped from the local set only when the contract reports a deletion, so a
        // failed delete leaves any display record intact.
        if (removed)
        {
            _displayedGridSetIds.Remove(gridSetId);
        }
        return removed;
    }
}
