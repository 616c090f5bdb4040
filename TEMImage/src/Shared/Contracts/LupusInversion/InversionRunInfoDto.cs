namespace TEMImage.Shared.Contracts.LupusInversion;

/// <summary>One inversion run of a project, as the inversion feature lists it to the others.</summary>
public sealed record InversionRunInfoDto(
    long InversionRunId,
    long ProjectId,
    string InversionRunName,
    bool HasModels,
    DateTime CreatedAt,
    int SortOrder);
