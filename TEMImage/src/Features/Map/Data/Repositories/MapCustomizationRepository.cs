/*
 * Maps two map-customization tables to domain records: one row per inversion run for model-node
 * styling, and one row per project for primary, station, raw off-line and highlight styling. Every
 * method first checks the database connection. When it is down, reads return null or an empty
 * dictionary and upserts return without writing, so callers see no customization instead of an
 * error. Upserts look up the row by its key, then either insert a new table object or copy every
 * field onto the fetched row and update it. Symbol enums are stored as ints and cast back on read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TEMImage.Features.Map.Domain.Entities;
using TEMImage.Features.Map.Domain.Interfaces;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Events.Events.Projects;

namespace TEMImage.Features.Map.Data.Repositories;

public sealed class MapCustomizationRepository : IMapCustomizationRepository
{
    /// <summary>
    /// Every query and write in this repository goes through this one service, and its IsConnected
    /// flag gates each method.
    /// </summary>
    private readonly IDatabaseService _db;

    public MapCustomizationRepository(IDatabaseService db)
    {
        _db = db;
    }

    /// <summary>
    /// Returns null both when disconnected and when no row has the run id, so a caller cannot tell
    /// the two cases apart. If several rows match, FirstOrDefault takes the first.
    /// </summary>
    public Task<ModelNodeMapCustomization?> GetModelNodeCustomizationAsync(long inversionRunId)
    {
        if (!_db.IsConnected)
            return Task.FromResult<ModelNodeMapCustomization?>(null);

        var row = _db
            .Query<ModelNodeMapCustomizationTable>()
            .FirstOrDefault(r => r.InversionRunId == inversionRunId);

        if (row is null)
            return Task.FromResult<ModelNodeMapCustomization?>(null);

        // The stored int is cast straight to the enum with no range check. An int with no matching
        // member becomes an undefined enum value rather than an error.
        return Task.FromResult<ModelNodeMapCustomization?>(
            new ModelNodeMapCustomization(
                row.InversionRunId,
                row.IsChecked,
                row.PrimaryColorArgb,
                (ModelNodeCustomizationChangedEvent.SymbolType)row.SymbolType,
                row.Size));
    }

    /// <summary>
    /// Run ids with no stored row are simply absent from the returned dictionary. An empty id
    /// collection short-circuits before any query runs.
    /// </summary>
    public Task<IReadOnlyDictionary<long, ModelNodeMapCustomization>> GetModelNodeCustomizationsAsync(
        IReadOnlyCollection<long> inversionRunIds)
    {
        if (!_db.IsConnected || inversionRunIds.Count == 0)
            return Task.FromResult<IReadOnlyDictionary<long, ModelNodeMapCustomization>>(
                new Dictionary<long, ModelNodeMapCustomization>());

        // The hash set drops duplicate ids, so [5, 5, 7] becomes {5, 7} before the Contains
        // filter.
        var set = inversionRunIds.ToHashSet();
        // ToList materializes the matching rows before they are mapped. ToDictionary throws if two
        // rows share the same InversionRunId.
        IReadOnlyDictionary<long, ModelNodeMapCustomization> result = _db
            .Query<ModelNodeMapCustomizationTable>()
            .Where(r => set.Contains(r.InversionRunId))
            .ToList()
            .ToDictionary(
                r => r.InversionRunId,
                r => new ModelNodeMapCustomization(
                    r.InversionRunId,
                    r.IsChecked,
                    r.PrimaryColorArgb,
                    (ModelNodeCustomizationChangedEvent.SymbolType)r.SymbolType,
                    r.Size));

        return Task.FromResult(result);
    }

    /// <summary>
    /// Looks up the row by run id first, so each inversion run ends up with at most one row written
    /// by this method.
    /// </summary>
    public async Task UpsertModelNodeCustomizationAsync(ModelNodeMapCustomization customization)
    {
        if (!_db.IsConnected)
            return;

        var existing = _db
            .Query<ModelNodeMapCustomizationTable>()
            .FirstOrDefault(r => r.InversionRunId == customization.InversionRunId);

        if (existing is null)
        {
            // The enum is stored as its int value, mirroring the cast that the read methods apply.
            var insert = new ModelNodeMapCustomizationTable
            {
                InversionRunId = customization.InversionRunId,
                IsChecked = customization.IsChecked,
                PrimaryColorArgb = customization.PrimaryColorArgb,
                SymbolType = (int)customization.Symbol,
                Size = customization.Size,
            };

            await _db.InsertAsync(insert);
            return;
        }

        // All four columns are overwritten, so each call replaces the stored styling completely
        // rather than merging with it.
        existing.IsChecked = customization.IsChecked;
        existing.PrimaryColorArgb = customization.PrimaryColorArgb;
        existing.SymbolType = (int)customization.Symbol;
        existing.Size = customization.Size;
        _db.Update(existing);
    }

    /// <summary>
    /// Returns null when disconnected or when no row exists for the project, just as the model-node
    /// lookup does.
    /// </summary>
    public Task<ProjectMapCustomization?> GetProjectCustomizationAsync(long projectId)
    {
        if (!_db.IsConnected)
            return Task.FromResult<ProjectMapCustomization?>(null);

        var row = _db
            .Query<ProjectMapCustomizationTable>()
            .FirstOrDefault(r => r.ProjectId == projectId);

        if (row is null)
            return Task.FromResult<ProjectMapCustomization?>(null);

        // The station, raw off-line and highlight symbol columns are nullable. A null column stays
        // null instead of being cast to the enum's zero value, while a stored int is cast like the
        // primary symbol.
        return Task.FromResult<ProjectMapCustomization?>(
            new ProjectMapCustomization(
                row.ProjectId,
                row.PrimaryColorArgb,
                (CustomizationOptionsChangedEvent.SymbolType)row.SymbolType,
                row.Size,
                row.StationColorArgb,
                row.StationSymbolType.HasValue
                    ? (CustomizationOptionsChangedEvent.SymbolType?)row.StationSymbolType.Value
                    : null,
                row.StationSize,
                row.RawOffLineColorArgb,
                row.RawOffLineSymbolType.HasValue
                    ? (CustomizationOptionsChangedEvent.SymbolType?)row.RawOffLineSymbolType.Value
                    : null,
                row.RawOffLineSize,
                row.HighlightColorArgb,
                row.HighlightSymbolType.HasValue
                    ? (CustomizationOptionsChangedEvent.SymbolType?)row.HighlightSymbolType.Value
                    : null,
                row.HighlightSize));
    }

    /// <summary>
    /// Because the method is async, it returns the plain dictionary and the runtime wraps it in the
    /// task. On the empty path nothing is queried.
    /// </summary>
    public async Task<IReadOnlyDictionary<long, ProjectMapCustomization>> GetProjectCustomizationsAsync(
        IReadOnlyCollection<long> projectIds)
    {
        if (!_db.IsConnected || projectIds.Count == 0)
            return new Dictionary<long, ProjectMapCustomization>();

        // Duplicate project ids collapse here, just as in the run-id batch lookup.
        var set = projectIds.ToHashSet();
        var rows = await _db
            .Query<ProjectMapCustomizationTable>()
            .Where(r => set.Contains(r.ProjectId))
            .ToListAsync();

        // ToDictionary throws if two rows share a ProjectId. Projects with no row are absent from
        // the result.
        return rows.ToDictionary(
            r => r.ProjectId,
            r => new ProjectMapCustomization(
                r.ProjectId,
                r.PrimaryColorArgb,
                (CustomizationOptionsChangedEvent.SymbolType)r.SymbolType,
                r.Size,
                r.StationColorArgb,
                r.StationSymbolType.HasValue
                    ? (CustomizationOptionsChangedEvent.SymbolType?)r.StationSymbolType.Value
                    : null,
                r.StationSize,
                r.RawOffLineColorArgb,
                r.RawOffLineSymbolType.HasValue
                    ? (CustomizationOptionsChangedEvent.SymbolType?)r.RawOffLineSymbolType.Value
                    : null,
                r.RawOffLineSize,
                r.HighlightColorArgb,
                r.HighlightSymbolType.HasValue
                    ? (CustomizationOptionsChangedEvent.SymbolType?)r.HighlightSymbolType.Value
                    : null,
                r.HighlightSize));
    }

    /// <summary>
    /// Same look-up-then-insert-or-update flow as the model-node upsert, but keyed by ProjectId and
    /// awaited through the async query and update calls.
    /// </summary>
    public async Task UpsertProjectCustomizationAsync(ProjectMapCustomization customization)
    {
        if (!_db.IsConnected)
            return;

        var existing = await _db
            .Query<ProjectMapCustomizationTable>()
            .FirstOrDefaultAsync(r => r.ProjectId == customization.ProjectId);

        if (existing is null)
        {
            // Each nullable symbol goes back to int?, so a missing symbol is stored as a null
            // column rather than as zero.
            var insert = new ProjectMapCustomizationTable
            {
                ProjectId = customization.ProjectId,
                PrimaryColorArgb = customization.PrimaryColorArgb,
                SymbolType = (int)customization.Symbol,
                Size = customization.Size,
                StationColorArgb = customization.StationColorArgb,
                StationSymbolType = customization.StationSymbol.HasValue
                    ? (int?)customization.StationSymbol.Value
                    : null,
                StationSize = customization.StationSize,
                RawOffLineColorArgb = customization.RawOffLineColorArgb,
                RawOffLineSymbolType = customization.RawOffLineSymbol.HasValue
                    ? (int?)customization.RawOffLineSymbol.Value
                    : null,
                RawOffLineSize = customization.RawOffLineSize,
                HighlightColorArgb = customization.HighlightColorArgb,
                HighlightSymbolType = customization.HighlightSymbol.HasValue
                    ? (int?)customization.HighlightSymbol.Value
                    : null,
                HighlightSize = customization.HighlightSize,
            };

            await _db.InsertAsync(insert);
            return;
        }

        // Every column is overwritten, including setting the nullable symbol columns to null when
        // the customization carries no symbol for that layer.
        existing.PrimaryColorArgb = customization.PrimaryColorArgb;
        existing.SymbolType = (int)customization.Symbol;
        existing.Size = customization.Size;
        existing.StationColorArgb = customization.StationColorArgb;
        existing.StationSymbolType = customization.StationSymbol.HasValue
            ? (int?)customization.StationSymbol.Value
            : null;
        existing.StationSize = customization.StationSize;
        existing.RawOffLineColorArgb = customization.RawOffLineColorArgb;
        existing.RawOffLineSymbolType = customization.RawOffLineSymbol.HasValue
            ? (int?)customization.RawOffLineSymbol.Value
            : null;
        existing.RawOffLineSize = customization.RawOffLineSize;
        existing.HighlightColorArgb = customization.HighlightColorArgb;
        existing.HighlightSymbolType = customization.HighlightSymbol.HasValue
            ? (int?)customization.HighlightSymbol.Value
            : null;
        existing.HighlightSize = customization.HighlightSize;

        // This write persists the field changes made to the fetched row in the lines above.
        await _db.UpdateAsync(existing);
    }
}
