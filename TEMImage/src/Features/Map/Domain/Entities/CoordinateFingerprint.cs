/*
 * Immutable count plus twelve long sums; record-struct equality makes two fingerprints equal only
 * when all thirteen fields match.
 */
namespace TEMImage.Features.Map.Domain.Entities;

public readonly record struct CoordinateFingerprint(
    long Count,
    long IdSum,
    long FileSum,
    long LineSum,
    long MomentSum,
    long XSum,
    long YSum,
    long ZSum,
    long ProfileSum,
    long WeightedXSum,
    long WeightedYSum,
    long WeightedLineSum,
    long WeightedMomentSum);
