/*
 * Wraps a filter coefficient array that every object initializer must set.
 */
namespace TEMImage.Features.Export.Domain.Entities
{
    public record FilterInfo
    {
        public required double[] FilterCoefficients { get; set; }
    }
}
