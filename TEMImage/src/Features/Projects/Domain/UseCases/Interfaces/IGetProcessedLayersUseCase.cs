/*
 * Loads the processed layers for one station, identified by its Guid.
 */
using System.Collections.Generic;
using TEMImage.Features.Projects.Domain.Entities;

namespace TEMImage.Features.Projects.Domain.UseCases.Interfaces;

public interface IGetProcessedLayersUseCase
{
    Task<IReadOnlyList<ProcessedLayer>> ExecuteAsync(Guid stationUid);
}
