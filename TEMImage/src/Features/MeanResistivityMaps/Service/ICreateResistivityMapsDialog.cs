/*
 * Shows the create-maps dialog and returns its request, optionally preselecting an inversion run.
 */
using TEMImage.Features.MeanResistivityMaps.Domain.Entities;

namespace TEMImage.Features.MeanResistivityMaps.Service;

public interface ICreateResistivityMapsDialog
{
    Task<MeanResistivityMapRequest> ShowAsync(long? preferredInversionRunId = null);
}
