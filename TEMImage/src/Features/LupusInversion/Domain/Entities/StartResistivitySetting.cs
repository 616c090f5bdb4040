namespace TEMImage.Features.LupusInversion.Domain.Entities;

/// <summary>
/// Describes which starting-resistivity source is selected in the UI.
/// </summary>
/// <param name="Uniform">User-supplied uniform starting resistivity value (ohm·m).</param>
public sealed record StartResistivitySetting(double? Uniform);
