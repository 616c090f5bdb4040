namespace TEMImage.Features.FileImport.Domain.Entities;

/// <summary>
/// What a TEM2GO folder import should read: the files to import, the
/// transmitter-only, receiver-only and receiver fallback files among the
/// folder's exports, and the basenames that lack a merged file.
/// </summary>
public sealed record Tem2GoFileSelection(
    IReadOnlyList<string> FilesToImport,
    IReadOnlyList<string> TransmitterOnlyFiles,
    IReadOnlyList<string> ReceiverOnlyFiles,
    IReadOnlyList<string> ReceiverFallbackFiles,
    IReadOnlyList<string> MissingMergedBasenames);
