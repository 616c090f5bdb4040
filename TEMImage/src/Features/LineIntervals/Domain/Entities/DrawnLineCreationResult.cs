/*
 * Holds the configuration id, configuration line id and line number from creating a drawn line.
 */
namespace TEMImage.Features.LineIntervals.Domain.Entities;
public readonly record struct DrawnLineCreationResult(
    long ConfigId,
    long ConfigLineId,
    int LineNumber)
{
    /// <summary>
    /// Two-variable deconstruction skips ConfigLineId.
    /// </summary>
    public void Deconstruct(out long configId, out int lineNumber)
    {
        configId = ConfigId;
        lineNumber = LineNumber;
    }
}
