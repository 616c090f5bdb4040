/*
 * Names the stages a reprocessing run can report, ending with Complete.
 */
namespace TEMImage.Features.Reprocessing.Domain;

public enum ReprocessStage
{
    LoadingFiles,
    FilteringRaw,
    StackingRaw,
    FilteringStations,
    SavingSettings,
    Complete
}
