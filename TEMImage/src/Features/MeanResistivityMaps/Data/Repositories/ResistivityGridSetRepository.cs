/*
 * Stores mean-resistivity grid sets in a database table keyed by inversion run, packing each
 * payload as GZip-compressed JSON in a byte column. SaveAsync runs Serialize before inserting, and
 * GetByInversionRunAsync and GetByIdAsync run Deserialize on each row they read, so both
 * directions share the static JsonOptions. GetSummariesByInversionRunAsync reads only metadata
 * columns, so listings never decompress payloads.
 */
using System.IO.Compression;
using TEMImage.Features.MeanResistivityMaps.Domain.Entities;
using TEMImage.Features.MeanResistivityMaps.Domain.Interfaces;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using System.Text.Json;

namespace TEMImage.Features.MeanResistivityMaps.Data.Repositories;

/// <summary>
/// SQLite repository for saving and loading <see cref="MeanResistivityGridSet"/> entries.
/// Grid data is serialized to JSON and compressed with GZip.
/// </summary>
public sealed class ResistivityGridSetRepository : IResistivityGridSetRepository
{
    /// <summary>
    /// AllowNamedFloatingPointLiterals lets NaN and infinite doubles be written as the strings
    /// "NaN" and "Infinity" and read back, where default options would throw on them.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    private readonly IDatabaseService _db;

    /// <summary>
    /// Initializes a new instance of the <see cref="ResistivityGridSetRepository"/> class.
    /// </summary>
    /// <param name="db">Database connection/query service.</param>
    public ResistivityGridSetRepository(IDatabaseService db)
    {
        _db = db;
    }

    /// <inheritdoc />
    public async Task<long> SaveAsync(long inversionRunId, string name, MeanResistivityGridPayload payload)
    {
        // The creation time is taken in UTC at save time rather than supplied by the caller.
        var row = new ResistivityGridSetTable
        {
            InversionRunId = inversionRunId,
            Name = name,
            CreatedAt = DateTime.UtcNow,
            Payload = Serialize(payload)
        };

        // The returned row id is the key that GetByIdAsync and DeleteAsync accept.
        return await _db.InsertAndReturnRowIdAsync(row);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<MeanResistivityGridSet>> GetByInversionRunAsync(long inversionRunId)
    {
        var rows = await _db.Query<ResistivityGridSetTable>()
            .Where(r => r.InversionRunId == inversionRunId)
            .ToListAsync();

        var results = new List<MeanResistivityGridSet>(rows.Count);
        foreach (var row in rows)
        {
            var payload = Deserialize(row.Payload);
            // Payloads are decompressed and parsed eagerly, so one unreadable row makes the whole
            // call throw.
            results.Add(new MeanResistivityGridSet(row.Id, row.InversionRunId, row.Name, row.CreatedAt, payload));
        }

        return results;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ResistivityGridSetSummary>> GetSummariesByInversionRunAsync(long inversionRunId)
    {
        // The projection leaves out the Payload column, so the compressed bytes are neither
        // fetched nor decoded.
        var rows = await _db.Query<ResistivityGridSetTable>()
            .Where(r => r.InversionRunId == inversionRunId)
            .Select(r => new { r.Id, r.InversionRunId, r.Name, r.CreatedAt })
            .ToListAsync();

        return rows
            .Select(r => new ResistivityGridSetSummary(r.Id, r.InversionRunId, r.Name, r.CreatedAt))
            .ToList();
    }

    /// <inheritdoc />
    public async Task<MeanResistivityGridSet?> GetByIdAsync(long id)
    {
        var row = await _db.Query<ResistivityGridSetTable>()
            .Where(r => r.Id == id)
            .FirstOrDefaultAsync();

        // An unknown id yields null rather than an exception.
        if (row == null) return null;

        var payload = Deserialize(row.Payload);
        return new MeanResistivityGridSet(row.Id, row.InversionRunId, row.Name, row.CreatedAt, payload);
    }

    /// <inheritdoc />
    public async Task<bool> DeleteAsync(long id)
    {
        var deleted = await _db.DeleteAsync<ResistivityGridSetTable>(x => x.Id == id);
        // Deleting an id that matches no row returns false.
        return deleted > 0;
    }

    private static byte[] Serialize(MeanResistivityGridPayload payload)
    {
        var json = JsonSerializer.Serialize(payload, JsonOptions);
        using var ms = new MemoryStream();
        // GZip writes its final block only on dispose, so the writer and GZip stream are closed in
        // this block before ToArray. leaveOpen keeps ms readable afterwards.
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest, leaveOpen: true))
        using (var writer = new StreamWriter(gz))
        {
            writer.Write(json);
        }

        return ms.ToArray();
    }

    private static MeanResistivityGridPayload Deserialize(byte[] data)
    {
        using var ms = new MemoryStream(data);
        using var gz = new GZipStream(ms, CompressionMode.Decompress);
        using var reader = new StreamReader(gz);
        var json = reader.ReadToEnd();
        // A stored JSON literal null deserializes to null and is turned into an
        // InvalidOperationException here.
        return JsonSerializer.Deserialize<MeanResistivityGridPayload>(json, JsonOptions)
               ?? throw new InvalidOperationException("Failed to deserialize grid payload.");
    }
}
