namespace TEMImage.Features.LupusInversion.Domain.Entities;

/// <summary>
/// Defines all the required settings for an inversion run. This data can
/// currently be used to export inversion_input.txt, which can then be imported into
/// Lupus 103d and executed directly.
/// </summary>
public sealed record InversionRunProperties(
    string InversionName,
    string ProjectName,
    InversionRunSettings Settings);
