/*
 * Declares the checks run on import candidates. It hashes file contents and STB protocol headers,
 * either one at a time or in batches, and detects or filters out files without data. It also
 * produces a FileValidationResult for a path. The hashing and validation calls are asynchronous,
 * while the data checks return directly but still accept a cancellation token.
 */
using TEMImage.Features.FileImport.Domain.Entities;

namespace TEMImage.Features.FileImport.Domain.UseCases.Interfaces;

public interface IFileValidationUseCase
{
    Task<string> ComputeFileHash(
        string path,
        CancellationToken cancellationToken = default);

    Task<List<string>> ComputeFileHashes(
        ICollection<string> paths,
        CancellationToken cancellationToken = default);

    Task<string> ComputeProtocolHash(
        STBReaderNET.STB.Header header,
        CancellationToken cancellationToken = default);

    Task<List<string>> ComputeProtocolHashes(
        ICollection<STBReaderNET.STB.Header> headers,
        CancellationToken cancellationToken = default);

    bool DoesFileContainData(
        string path,
        CancellationToken cancellationToken = default);

    List<string> FilterFilesWithNoData(
        ICollection<string> paths,
        CancellationToken cancellationToken = default);

    Task<FileValidationResult> ValidateFilesForProject(
        string path,
        long projectId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Both the expected protocol hash and the project id are optional, so a path can be validated
    /// with neither.
    /// </summary>
    Task<FileValidationResult> ValidateFiles(
        string path,
        string? existingProtocolHash = null,
        long? projectId = null,
        CancellationToken cancellationToken = default);
}
