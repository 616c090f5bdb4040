namespace TEMImage.Features.DigitalElevationModel.Domain.Entities;

/// <summary>
/// One DEM file format, as far as the import dialog is concerned: the name for the Format
/// column and the patterns for the file-type filter.
/// </summary>
public sealed record DemFileFormat(string Name, IReadOnlyList<string> Patterns);
