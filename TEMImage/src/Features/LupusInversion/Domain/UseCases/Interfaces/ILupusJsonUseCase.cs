using TEMImage.Features.LupusInversion.Domain.Entities;

namespace TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;

/// <summary>
/// Service interface for the JSON files exchanged with the Lupus command-line tool.
/// Provides methods to generate JSON input files and read Lupus output files.
/// </summary>
public interface ILupusJsonUseCase
{
    /// <summary>
    /// Parses a Lupus output JSON file into an InversionOutput.
    /// </summary>
    Task<InversionOutput> ReadLupusOutputAsync(string filePath, CancellationToken ct = default);

    /// <summary>
    /// Serializes a Lupus entity to a JSON string using source-generated
    /// <c>JsonTypeInfo</c>, avoiding reflection in trimmed/AOT builds.
    /// </summary>
    string LupusEntitiesToJson<T>(T entity);

    /// <summary>
    /// Writes a Lupus entity (InversionInput or LupusSettings) to a JSON file
    /// using source-generated serialization for AOT compatibility.
    /// </summary>
    void WriteLupusEntityToJsonFile<T>(T entity, string filePath);
}
