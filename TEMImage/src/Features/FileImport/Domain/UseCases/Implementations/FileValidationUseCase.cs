/*
 * Checks STB files before import, using SHA-256 hashes of file contents and header-based protocol
 * hashes. ValidateFiles makes two passes over every .stb file under a directory. The first pass
 * finds TEM2Go files so that Tem2GoFileFilter can pick out transmitter-only and receiver-only
 * files. The second pass skips those files and sorts the rest into empty, already imported for the
 * project, or valid. ValidateFilesForProject first loads the project's stored protocol hash and
 * then runs the same validation with the project id.
 */
using System.Security.Cryptography;
using STBReaderNET.STB;
using Microsoft.Extensions.Logging;
using TEMImage.Features.FileImport.Domain.Calculations;
using TEMImage.Features.FileImport.Domain.Entities;
using TEMImage.Features.FileImport.Domain.Interfaces;
using TEMImage.Features.FileImport.Domain.UseCases.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.FileImport.Domain.UseCases.Implementations;

/// <inheritdoc/>
public class FileValidationUseCase : IFileValidationUseCase
{
    private readonly ILogger<FileValidationUseCase> _logger;
    private readonly IFileAndRawDataRepository _fileRepository;

    /// <summary>
    /// Initializes a new instance of the <see cref="FileValidationUseCase"/> class.
    /// </summary>
    /// <param name="fileRepository">The repository for file- and raw data.</param>
    /// <param name="logger">The logger.</param>
    public FileValidationUseCase(IFileAndRawDataRepository fileRepository,
                                 ILogger<FileValidationUseCase> logger)
    {
        _logger = logger;
        _fileRepository = fileRepository;
    }

    /// <inheritdoc/>
    public async Task<string> ComputeFileHash(string path, CancellationToken cancellationToken = default)
    {
        // Each call creates its own hasher and stream, so concurrent calls from ComputeFileHashes
        // share no state.
        using var sha256 = SHA256.Create();
        using var stream = File.OpenRead(path);

        // BitConverter writes the 32 hash bytes as dash-separated uppercase hex pairs, and
        // removing the dashes leaves a 64-character uppercase hex string.
        return BitConverter
            .ToString(await sha256.ComputeHashAsync(stream, cancellationToken))
            .Replace("-", "");
    }

    /// <inheritdoc/>
    public async Task<List<string>> ComputeFileHashes(ICollection<string> paths, CancellationToken cancellationToken = default)
    {
        // All hashes are started before any is awaited, so the files are read concurrently.
        var tasks = new List<Task<string>>();

        foreach (var path in paths)
        {
            tasks.Add(ComputeFileHash(path, cancellationToken));
        }

        await Task.WhenAll(tasks);
        // The results are collected in the same order as the task list, which is the enumeration
        // order of paths.
        return tasks.Select(x => x.Result).ToList();
    }

#pragma warning disable CS8602
    /// <inheritdoc/>
    public async Task<string> ComputeProtocolHash(Header header, CancellationToken cancellationToken = default)
    {
        // The hash comes from the STB header alone and is computed synchronously, so the returned
        // task is already complete.
        return header.ComputeHash();
    }

    /// <inheritdoc/>
    public async Task<List<string>> ComputeProtocolHashes(ICollection<Header> headers, CancellationToken cancellationToken = default)
    {
        var tasks = new List<Task<string>>();

        foreach (var header in headers)
        {
            tasks.Add(ComputeProtocolHash(header, cancellationToken));
        }

        await Task.WhenAll(tasks);
        return tasks.Select(x => x.Result).ToList();
    }
#pragma warning restore CS8602

    /// <inheritdoc/>
    public bool DoesFileContainData(string path, CancellationToken cancellationToken = default)
    {
        try
        {
            // The reader is disposed when the method returns, on success and after a caught
            // exception alike.
            using var reader = new STBReader(path);
            var file = new STBFile(reader);
            // Count returns the number of Dstas in the first 5, so if the file contains 5 Dstas, it has more than the header inside
            if (file.Datastacks.Take(5).Count() >= 5)
            {
                return true;
            }

            // The file is empty.
            return false;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // I/O and access errors are logged with only their message, and the file is reported
            // as empty instead of the exception being thrown.
            _logger.LogWarning("Could not read {FilePath}; treating it as empty: {ErrorMessage}",
                path, ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            // Any other read failure is logged with the full exception and is also reported as
            // empty.
            _logger.LogWarning(ex, "Failed to read contents of {FilePath}; treating it as empty", path);
            return false;
        }
    }

    /// <inheritdoc/>
    public List<string> FilterFilesWithNoData(ICollection<string> paths, CancellationToken cancellationToken = default)
    {
        // Files are checked one after another, and the flags line up with paths by position.
        var hasData = new List<bool>();

        foreach (var path in paths)
        {
            hasData.Add(DoesFileContainData(path, cancellationToken));
        }

        // Zip pairs each flag with the path in the same position, so paths must enumerate in the
        // same order on both passes.
        return hasData
                .Zip(paths)
                .Where(x => x.Item1)
                .Select(x => x.Item2)
                .ToList();
    }

    /// <inheritdoc/>
    public async Task<FileValidationResult> ValidateFiles(string path, string? existingProtocolHash = null, long? projectId = null, CancellationToken cancellationToken = default)
    {
        var validFiles = new List<(string path, string protocolHash, TEMImage.Shared.Types.InstrumentType instrument)>();
        // The search is recursive, and the case-insensitive sort gives both passes a fixed,
        // predictable order.
        var candidateFiles = Directory.GetFiles(path, "*.stb", SearchOption.AllDirectories)
                                         .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                                         .ToList();
        var tem2GoFiles = new List<string>();

        foreach (var file in candidateFiles)
        {
            try
            {
                // The first pass only identifies TEM2Go files. A file that fails to read here is
                // logged and can still reach the second pass.
                var candidate = STBFile.Read(file);
                var instrumentType = candidate.Header.InstrumentInfo.InstrumentType;
                if (Enum.TryParse<InstrumentType>(instrumentType, out var parsedInstrumentType)
                    && parsedInstrumentType == InstrumentType.TEM2Go)
                {
                    tem2GoFiles.Add(file);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to identify instrument type for {FilePath}", file);
            }
        }

        var tem2GoSelection = Tem2GoFileFilter.SelectMergedFiles(tem2GoFiles);
        // Ordinal matching works because these paths come from the same candidate list that the
        // second pass iterates.
        var unmergedFiles = tem2GoSelection.TransmitterOnlyFiles
            .Concat(tem2GoSelection.ReceiverOnlyFiles)
            .ToHashSet(StringComparer.Ordinal);

        var alreadyImportedFiles = new List<string>();
        var emptyFiles = new List<string>();

        foreach (var file in candidateFiles)
        {
            // A file that was removed since enumeration, or that belongs to an unmerged TEM2Go
            // pair, is left out of every result list.
            if (!File.Exists(file) || unmergedFiles.Contains(file))
            {
                continue;
            }

            if (!DoesFileContainData(file, cancellationToken))
            {
                emptyFiles.Add(file);
                continue;
            }

            // The duplicate-content check runs only when a project id is given. Without one, no
            // file is classed as already imported.
            if (projectId.HasValue)
            {
                var hash = await ComputeFileHash(file, cancellationToken);
                if (await _fileRepository.FileHashExists(hash, projectId.Value, cancellationToken))
                {
                    alreadyImportedFiles.Add(file);
                    continue;
                }
            }

            var stb = STBFile.Read(file);
            var instrument = stb.Header.InstrumentInfo.InstrumentType;

            if (!Enum.TryParse<InstrumentType>(instrument, out var instrumentType))
            {
                _logger.LogWarning("Unknown instrument type {InstrumentType} in {FilePath}", instrument, file);
                // An unrecognised instrument type throws, which ends the whole validation instead
                // of skipping the file.
                throw new Exception("Failed to decode instrumentType");
            }

            // The second value is the protocol hash from the header, not the file content hash.
            validFiles.Add((file, stb.Header.ComputeHash(), instrumentType));
        }

        // The TEM2Go selection is worked out again with the empty-file list before it goes into
        // the result.
        tem2GoSelection = Tem2GoFileFilter.WithoutReceiverFallbacks(
            tem2GoFiles, tem2GoSelection, emptyFiles);

        return new FileValidationResult(validFiles, alreadyImportedFiles,
                                        emptyFiles, existingProtocolHash,
                                        tem2GoSelection.TransmitterOnlyFiles,
                                        tem2GoSelection.ReceiverOnlyFiles,
                                        tem2GoSelection.MissingMergedBasenames);
    }

    /// <inheritdoc/>
    public async Task<FileValidationResult> ValidateFilesForProject(string path, long projectId, CancellationToken cancellationToken = default)
    {
        // The stored protocol hash goes into the result unchanged, and projectId turns on the
        // already-imported check.
        var existingProtocolHash = await _fileRepository.GetProtocolHash(projectId, cancellationToken);

        return await ValidateFiles(path, existingProtocolHash, projectId, cancellationToken);
    }
}
