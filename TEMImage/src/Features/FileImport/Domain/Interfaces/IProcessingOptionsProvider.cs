/*
 * Provides the distance threshold wrapped in an Option rather than as a plain double.
 */
using TEMImage.Features.FileImport.Domain.Entities;

namespace TEMImage.Features.FileImport.Domain.Interfaces;

public interface IProcessingOptionsProvider
{
    Option<double> GetDistanceThreshold();
}
