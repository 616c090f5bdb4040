/*
 * Holds a named value of any type with an optional description and numeric bounds, which default
 * to 0 when unset.
 */
namespace TEMImage.Features.FileImport.Domain.Entities;

public class Option<T>
{
    public required T Value { get; init; }
    public required string Name { get; init; }
    public string? Description { get; init; }
    public double MaxValue { get; init; }
    public double MinValue { get; init; }
}
