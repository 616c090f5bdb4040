namespace TEMImage.Features.SingleSounding.Presentation;

/// <summary>
/// Identifies which inversion / station to open the Single Sounding View for.
/// </summary>
public sealed record SingleSoundingDialogRequest(int ProjectId,
                                                 int?  InitialLineNumber       = null,
                                                 long? InitialInversionRunId   = null,
                                                 int?  InitialStationNumber    = null);
