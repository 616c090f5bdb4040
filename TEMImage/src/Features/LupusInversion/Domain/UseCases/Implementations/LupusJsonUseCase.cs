/*
 * Reads Lupus output JSON into InversionOutput and writes entities as JSON text or files. The file
 * holds an InversionResult wrapper, and its Result is what is returned. The tolerant reader
 * returns null on any failure, while the realtime reader lets exceptions reach the caller.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using TEMImage.Features.LupusInversion.Domain.Entities;
using TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;

namespace TEMImage.Features.LupusInversion.Domain.UseCases.Implementations;

public class LupusJsonUseCase : ILupusJsonUseCase
{
    private readonly Microsoft.Extensions.Logging.ILogger<LupusJsonUseCase> _logger;

    public LupusJsonUseCase(Microsoft.Extensions.Logging.ILogger<LupusJsonUseCase> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// A null naming policy keeps C# property names unchanged, and null properties are left out of
    /// the written JSON; the readers use the default options instead.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = null,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public async Task<InversionOutput?> ReadLupusOutputAsync(string filePath, CancellationToken ct = default)
    {
        try
        {
            await using var stream = File.OpenRead(filePath);
            var wrapper = await JsonSerializer.DeserializeAsync<InversionResult>(stream, cancellationToken: ct);
            if (wrapper is not null) return wrapper.Result;
            _logger.LogError("Inversion output {FilePath} deserialized to null", filePath);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing file or directory is logged only at debug level and other failures at
            // error level; both return null.
            _logger.LogDebug("No inversion output at {FilePath}", filePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read inversion output {FilePath}", filePath);
        }

        return null;
    }

    public async Task<InversionOutput?> ReadRealtimeLupusOutputAsync(string filePath,
        CancellationToken ct = default)
    {
        // There is no catch here: a missing file, malformed JSON or cancellation reaches the
        // caller, and a null wrapper becomes an exception.
        await using var stream = File.OpenRead(filePath);
        var wrapper = await JsonSerializer.DeserializeAsync<InversionResult>(stream, cancellationToken: ct);
        if (wrapper is not null) return wrapper.Result;

        throw new Exception("Failed to deserialize Lupus output");
    }

    public string LupusEntitiesToJson<T>(T entity)
    {
        return JsonSerializer.Serialize(entity, _jsonOptions);
    }

    public void WriteLupusEntityToJsonFile<T>(T entity, string filePath)
    {
        // File.Create truncates an existing file, so its previous content is replaced.
        using var stream = File.Create(filePath);
        JsonSerializer.Serialize(stream, entity, _jsonOptions);
    }
}
