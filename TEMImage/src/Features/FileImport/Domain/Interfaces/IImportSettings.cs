/*
 * Exposes one read-only minimum current threshold for import.
 */
namespace TEMImage.Features.FileImport.Domain.Interfaces;

public interface IImportSettings
{
    double MinimumCurrentThreshold { get; }
}
