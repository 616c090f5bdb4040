/*
 * Data access for reprocessing. It reads a project's file ids, its stored processing settings, and
 * its name with instrument type, and it writes settings back. Settings are stored as JSON text on
 * the project row and converted through ProcessingSettingsSerializer. Transactions opened here use
 * the reprocessing source name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TEMImage.Features.Reprocessing.Domain.Interfaces;
using TEMImage.Shared.Database;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Processing;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Reprocessing.Data;

public class ReprocessRepository : IReprocessRepository
{
    private readonly IDatabaseService _database;
    private const string Source = ReprocessingDatabaseSource.SourceName;

    public ReprocessRepository(IDatabaseService database)
    {
        _database = database;
    }

    public Task<ITransaction> BeginTransactionAsync(CancellationToken ct = default)
        => _database.BeginTransactionAsync(Source, ct);

    /// <summary>
    /// Returns every file id of the project, or an empty list when the project has none.
    /// </summary>
    public async Task<List<long>> GetFileIds(long projectId, CancellationToken ct = default)
        => await _database.Query<STBFileTable>()
            .Where(file => file.ProjectId == projectId)
            .Select(file => file.FileId)
            .ToListAsync(ct);

    public async Task<ProcessingSettings?> GetProcessingSettings(long projectId, CancellationToken ct = default)
    {
        var json = await _database.Query<ProjectsTable>()
            .Where(p => p.ProjectId == projectId)
            .Select(p => p.ProcessingSettings)
            .FirstOrDefaultAsync(ct);

        // When no project row matches, the json passed in here is null. The use case falls back to
        // application settings whenever the result is null.
        return ProcessingSettingsSerializer.Deserialize(json);
    }

    public async Task SetProcessingSettings(long projectId, ProcessingSettings settings, CancellationToken ct = default)
    {
        var json = ProcessingSettingsSerializer.Serialize(settings);

        await _database.InTransactionAsync(Source, async db =>
        {
            // The update matches rows by project id, so an unknown project changes nothing.
            await db.UpdateAsync<ProjectsTable>(p => p.ProjectId == projectId, new { ProcessingSettings = json }, ct);
        }, ct);
    }

    public async Task<(string Name, InstrumentType InstrumentType)> GetProjectInfoAsync(long projectId, CancellationToken ct = default)
    {
        var name = await _database.Query<ProjectsTable>()
            .Where(p => p.ProjectId == projectId)
            .Select(p => p.Name)
            .FirstOrDefaultAsync(ct);

        // Without a name, the protocol lookup is skipped and Unknown is returned, with a null name
        // turned into an empty string.
        if (string.IsNullOrEmpty(name))
            return (name ?? string.Empty, InstrumentType.Unknown);

        // Takes the first matching protocol row's instrument type. With no protocol row,
        // FirstOrDefault yields the enum's default value.
        var instrumentType = await _database.Query<ProtocolTable>()
            .Where(p => p.ProjectId == projectId)
            .Select(p => p.InstrumentType)
            .FirstOrDefaultAsync(ct);

        return (name, instrumentType);
    }
}
