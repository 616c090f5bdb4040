/*
 * Carries a project's sample frequency in MHz plus integer stack sizes, on times and period times.
 */
namespace TEMImage.Shared.Contracts.DataStacking;

public sealed record ProjectHeaderDto(
    double SampleFrequencyMHz,
    int LMStackSize,
    int HMStackSize,
    int LMOnTime,
    int HMOnTime,
    int LMPeriodTime,
    int HMPeriodTime);
