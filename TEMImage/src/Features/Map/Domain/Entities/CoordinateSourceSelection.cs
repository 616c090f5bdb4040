/*
 * Pairs a coordinate source with optional color, size and symbol values, each null by default.
 */
namespace TEMImage.Features.Map.Domain.Entities;

using TEMImage.Shared.Types;

public sealed record CoordinateSourceSelection(
    CoordinateSource Source,
    int? PrimaryColor = null,
    int? SecondaryColor = null,
    double? Size = null,
    int? Symbol = null);
