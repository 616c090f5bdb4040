using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Projects.Domain.Interfaces;

/// <summary>
/// Port that exposes the grid-set subsystems to the Projects tree.
/// </summary>
public interface IResistivityGridSetPort
{
    /// <summary>Display unit of the grid-set's resistivity layers.</summary>
    ModelUnit DisplayUnit { get; }

    /// <summary>Fires whenever <see cref="DisplayUnit"/> changes.</summary>
    event Action? DisplayUnitChanged;

    /// <summary>Lists the grid-sets for the inversion.</summary>
    Task<IReadOnlyList<ResistivityGridSetInfo>> GetSummariesAsync(long inversionRunId);

    /// <summary>Loads and shows a specific grid-set on the map.</summary>
    Task LoadAndDisplayAsync(long inversionRunId, long gridSetId, CancellationToken ct = default);

    /// <summary>
    /// Exports the grid-set as a PNG plus an optional <c>.pgw</c> world-file sidecar.
    /// </summary>
    Task<ResistivityGridSetGisExportResult> ExportToGisAsync(long inversionRunId, long gridSetId, string outputPngPath, CancellationToken ct = default);

    /// <summary>
    /// Same as <see cref="ExportToGisAsync"/> but writes a GeoTIFF image.
    /// </summary>
    Task<ResistivityGridSetGisExportResult> ExportToGeoTiffAsync(long inversionRunId, long gridSetId, string outputTiffPath, CancellationToken ct = default);

    /// <summary>Hides the current map layers.</summary>
    void ClearDisplay();

    /// <summary>
    /// Hides the map layers of the given grid-set.
    /// </summary>
    void ClearDisplay(long gridSetId);

    /// <summary>Deletes a specific grid-set by id.</summary>
    Task<bool> DeleteAsync(long gridSetId);

    /// <summary>
    /// Fires after a grid-set has been created.
    /// </summary>
    event Action<long>? GridSetCreated;
}
