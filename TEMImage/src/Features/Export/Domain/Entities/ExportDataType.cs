/*
 * Names the three kinds of data that can be exported: raw stacks, station stacks and models.
 */
namespace TEMImage.Features.Export.Domain.Entities;

public enum ExportDataType
{
    RawStack,
    StationStack,
    Model
}
