/*
 * Carries one inversion model's overall data fit along with a breakdown per moment.
 */
using TEMImage.Shared.Contracts.LupusInversion;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Contracts.LupusInversion;

public sealed record InversionModelDataFitDto(
    long ModelId,
    double DataFit,
    IReadOnlyList<MomentDataFitDto> Moments);
