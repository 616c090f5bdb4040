/*
 * Shows a dialog that returns a mean-resistivity map request. The caller passes inversion run
 * options, existing grid set names and an optional preferred run.
 */
using TEMImage.Features.MeanResistivityMaps.Domain.Entities;

namespace TEMImage.Features.MeanResistivityMaps.Domain.Interfaces;

public interface ICreateResistivityMapsDialogPort
{
    Task<MeanResistivityMapRequest> ShowAsync(
        IReadOnlyList<InversionRunOption> options,
        IReadOnlyList<string> existingGridSetNames,
        long? preferredInversionRunId = null);
}
