namespace TEMImage.Features.SingleSounding.Domain.Entities;

/// <summary>A station within a line, with its station record ids and optional file id.</summary>
public sealed record StationItem(
    int StationNumber,
    IReadOnlyList<long> StationIds,
    long? FileId = null)
{
    /// <summary>
    /// Invariant culture keeps the displayed station number free of culture-specific grouping or
    /// digits.
    /// </summary>
    public override string ToString() => StationNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
