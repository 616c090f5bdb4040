/*
 * Holds optional project values; every field is nullable, so any of them may be absent.
 */
namespace TEMImage.Shared.Contracts.DataStacking;

public sealed record ProjectMetadataDto(
    double? TxNTurns,
    double? TxArea,
    double? UniformErrorStd,
    double? LowMomentTargetCurrent,
    double? HighMomentTargetCurrent);
