namespace TEMImage.Features.LupusInversion.Domain.Entities;

/// <summary>
/// Data passed to the inversion error dialog constructor.
/// </summary>
public sealed record InversionErrorDialogInfo(
    long InversionRunId,
    string ErrorMessage,
    int? ExitCode,
    bool CanRetry,
    bool IsDevelopmentMode);
