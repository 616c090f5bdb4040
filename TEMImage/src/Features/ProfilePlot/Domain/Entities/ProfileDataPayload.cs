namespace TEMImage.Features.ProfilePlot.Domain.Entities;

/// <summary>
/// In-memory model set for a profile. This is what gets serialized to JSON and stored
/// in <c>listinversion.ProfileData</c>.
/// </summary>
public class ProfileDataPayload
{
    public long ProjectId { get; set; }

    public double[] UTMx { get; set; } = [];

    public double[] UTMy { get; set; } = [];

    public double[] Latitude { get; set; } = [];

    public double[] Longitude { get; set; } = [];

    public double[] Elevation { get; set; } = [];

    public double[] UTMz { get; set; } = [];

    public List<double[]> Resistivity { get; set; } = [];

    public List<double[]> Thickness { get; set; } = [];

    public double[] DataResidual { get; set; } = [];

    public double[] Distance { get; set; } = [];

    /// <summary>
    /// Null where the model has no positive depth of investigation.
    /// </summary>
    public double?[] DOI { get; set; } = [];
}
