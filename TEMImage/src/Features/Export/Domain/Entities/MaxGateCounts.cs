namespace TEMImage.Features.Export.Domain.Entities;

/// <summary>
/// Value record holding the maximum gate counts from inversion output.
/// </summary>
public record MaxGateCounts(int LowMoment, int HighMoment)
{
    /// <summary>
    /// Settable properties shadow the positional ones, so the counts can change after construction.
    /// </summary>
    public int LowMoment { get; set; } = LowMoment;
    public int HighMoment { get; set; } = HighMoment;
}
