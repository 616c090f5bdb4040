/*
 * Pairs one RawData sample with a dictionary of RawData samples keyed by long.
 */
namespace TEMImage.Features.FileImport.Domain.Entities;

public sealed record ProfileCoordinateSeeds(
    RawData LastGlobal,
    IReadOnlyDictionary<long, RawData> LastPerLine);
