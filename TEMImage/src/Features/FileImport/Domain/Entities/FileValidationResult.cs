using System.Collections;
using TEMImage.Shared.Types;

namespace TEMImage.Features.FileImport.Domain.Entities;

/// <summary>
/// Enumeration yields every protocol group, the current project's group included; use
/// GetOtherProjectFiles to exclude it.
/// </summary>
public record FileValidationResult : IEnumerable<KeyValuePair<string, (InstrumentType InstrumentType, List<string> List)>>
{
    private readonly Dictionary<string, (InstrumentType InstrumentType, List<string> List)> _validFiles;
    public bool NoFiles { get; }
    public bool MultipleProtocols => _validFiles.Count > 1;
    public int ProtocolCount => _validFiles?.Count ?? 0;
    public bool ProtocolMismatch { get; }

    public readonly IReadOnlyList<string> AlreadyImportedFiles;
    public readonly IReadOnlyList<string> EmptyFiles;

    /// <summary>
    /// Basenames under a &quot;tx&quot;/&quot;rx&quot; folder where the corresponding paired folder (rx/tx)
    /// has a mergeable counterpart with matching basename, but the current one does not.
    /// These files cannot be mistaken for standalone recordings — they belong only to a merged
    /// recording, which in this case is missing.
    /// </summary>
    public readonly IReadOnlyList<string> Tem2GoTransmitterOnlyFiles;

    /// <summary>
    /// See <see cref="Tem2GoTransmitterOnlyFiles"/> — same orphaned-rx case.
    /// </summary>
    public readonly IReadOnlyList<string> Tem2GoReceiverOnlyFiles;

    /// <summary>
    /// Paired basenames (exist under BOTH tx/ and rx/ folders, mergeable itype pair)
    /// where NEITHER the tx nor rx part was typed as a merged recording. SOLNOTRA's importer
    /// accepts these as a complete pair and merges the halves into one merged recording.
    /// The tx-/rx-named files have identical checksums and identical ms tail — byte-for-byte
    /// the same merged data, just mislabeled. Importer should set MergedNote on both halves
    /// and drop the receiver_only Tem2Go.
    /// </summary>
    public readonly IReadOnlyList<string> MissingTem2GoMergedBasenames;
    private readonly string? _protocolHash;

    /// <param name="validFiles">Map keyed by SHA-256 with the instrument type and file paths within an acquisition hash folder.</param>
    /// <param name="expectedHash">Project protocol files - to filter valid files to only those belonging to the current project.</param>
    /// <remarks>
    /// The set of valid files will only contain the SHA-256 folders that match the current project's hash.
    /// </remarks>
    public FileValidationResult(
        Dictionary<string, (InstrumentType InstrumentType, List<string> List)> validFiles,
        List<string> alreadyImportedFiles,
        List<string> emptyFiles,
        string? expectedHash = null,
        IReadOnlyList<string>? tem2GoTransmitterOnlyFiles = null,
        IReadOnlyList<string>? tem2GoReceiverOnlyFiles = null,
        IReadOnlyList<string>? missingTem2GoMergedBasenames = null)
    {
        _protocolHash = expectedHash;
        _validFiles = validFiles;
        AlreadyImportedFiles = alreadyImportedFiles;
        EmptyFiles = emptyFiles;
        // Absent lists become empty, so callers can read these three without null checks.
        Tem2GoTransmitterOnlyFiles = tem2GoTransmitterOnlyFiles ?? [];
        Tem2GoReceiverOnlyFiles = tem2GoReceiverOnlyFiles ?? [];
        MissingTem2GoMergedBasenames = missingTem2GoMergedBasenames ?? [];

        // With an expected hash, only that hash's group decides NoFiles, so files under other
        // hashes leave NoFiles true.
        if (expectedHash != null)
        {
            ProtocolMismatch = !_validFiles.Keys.Any(k => k == expectedHash);
            // True when the hash is absent or its group is empty; a group only gets an entry
            // through a file, so CreateDictionary never yields an empty list.
            NoFiles = !_validFiles.TryGetValue(expectedHash, out var entry) || entry.List.Count == 0;
        }
        else
        {
            ProtocolMismatch = false;
            // Without a hash, any group counts as files being present.
            NoFiles = _validFiles.Count == 0;
        }
    }

    public FileValidationResult(
        IEnumerable<(string FilePath, string Sha256, InstrumentType InstrumentType)> validFiles,
        List<string> alreadyImportedFiles,
        List<string> emptyFiles,
        string? expectedHash = null,
        IReadOnlyList<string>? tem2GoTransmitterOnlyFiles = null,
        IReadOnlyList<string>? tem2GoReceiverOnlyFiles = null,
        IReadOnlyList<string>? missingTem2GoMergedBasenames = null)
        : this(CreateDictionary(validFiles), alreadyImportedFiles, emptyFiles, expectedHash,
            tem2GoTransmitterOnlyFiles, tem2GoReceiverOnlyFiles, missingTem2GoMergedBasenames)
    {
    }

    /// <summary>
    /// Groups paths by SHA-256. The same path given twice is added twice, since nothing here
    /// dedupes.
    /// </summary>
    private static Dictionary<string, (InstrumentType InstrumentType, List<string> List)> CreateDictionary(
        IEnumerable<(string FilePath, string Sha256, InstrumentType InstrumentType)> validFiles)
    {
        var dictionary = new Dictionary<string, (InstrumentType InstrumentType, List<string> List)>();
        foreach (var (filePath, sha256, instrumentType) in validFiles)
        {
            // A single hash must map to one instrument type. A second type for a known hash throws
            // and aborts construction.
            if (dictionary.ContainsKey(sha256))
            {
                if (dictionary[sha256].InstrumentType != instrumentType)
                    throw new Exception("Instrument type mismatch");
                dictionary[sha256].List.Add(filePath);
            }
            else
            {
                dictionary[sha256] = (instrumentType, [filePath]);
            }
        }

        return dictionary;
    }

    public IEnumerator<KeyValuePair<string, (InstrumentType InstrumentType, List<string> List)>> GetEnumerator() =>
        _validFiles.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Returns only the list of files that match the given project protocol hash.
    /// </summary>
    /// <remarks>
    /// This list will never contain empty .emv files!
    /// </remarks>
    public IEnumerable<string>? ValidCurrentProjectFiles =>
        _protocolHash != null && _validFiles.TryGetValue(_protocolHash, out var tuple) ? tuple.List : null;

    /// <summary>
    /// Returns all file paths that do not match the given project protocol hash.
    /// </summary>
    public IEnumerable<(InstrumentType InstrumentType, List<string> List)> GetOtherProjectFiles()
    {
        // Without a project hash no group is current, so every group counts as another project's.
        if (_protocolHash == null)
        {
            return _validFiles.Values;
        }

        var result = new List<(InstrumentType, List<string>)>();

        foreach (var (key, value) in _validFiles)
        {
            if (key == _protocolHash) continue;
            result.Add(value);
        }

        return result;
    }

    public int GetNumberOfFiles(bool countAll)
    {
        // Example: groups of 3 (current) and 2 files give 5 when countAll is true and 3 when
        // false.
        if (countAll)
            return _validFiles.Values.Sum(v => v.List.Count);

        if (_protocolHash != null && _validFiles.TryGetValue(_protocolHash, out var tuple))
            return tuple.List.Count;

        // No hash set, or no group for it, means the current project has zero files.
        return 0;
    }
}
