namespace TEMImage.Features.Workspace.Domain.Entities.Legacy;

/// <summary>
/// Named instrument-specification profile imported from a TEM STB file.
/// </summary>
public sealed record LegacyRxTxSpec(
    long RxTxSpecsId,
    string ProjectName,
    int? LineNumber,
    string? StbFilePath,
    string? StbFileName,
    LegacyInstrumentSpecs Specs,
    string HeaderSignature,
    DateTime CreatedAt);
