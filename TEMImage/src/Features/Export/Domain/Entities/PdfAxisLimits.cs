/*
 * Immutable value holding a resistivity range and a depth range, built by constructor or init
 * accessors and unpacked through Deconstruct.
 */
namespace TEMImage.Features.Export.Domain.Entities;

public readonly record struct PdfAxisLimits
{
    /// <summary>
    /// Every backing field starts at zero, so default(PdfAxisLimits) has all four limits at 0.
    /// </summary>
    private readonly double resistivityMinimum = 0;
    private readonly double resistivityMaximum = 0;
    private readonly double depthMinimum = 0;
    private readonly double depthMaximum = 0;

    /// <summary>
    /// Values are stored as given, so a minimum larger than its maximum is kept unchanged.
    /// </summary>
    public PdfAxisLimits(
        double ResistivityMinimum,
        double ResistivityMaximum,
        double DepthMinimum,
        double DepthMaximum)
    {
        this.resistivityMinimum = ResistivityMinimum;
        this.resistivityMaximum = ResistivityMaximum;
        this.depthMinimum = DepthMinimum;
        this.depthMaximum = DepthMaximum;
    }
    public double ResistivityMinimum
    {
        get { return resistivityMinimum; }
        // Init accessors allow with-expressions; limits with { DepthMaximum = 200 } copies the
        // other three limits.
        init { resistivityMinimum = value; }
    }
    public double ResistivityMaximum
    {
        get { return resistivityMaximum; }
        init { resistivityMaximum = value; }
    }
    public double DepthMinimum
    {
        get { return depthMinimum; }
        init { depthMinimum = value; }
    }
    public double DepthMaximum
    {
        get { return depthMaximum; }
        init { depthMaximum = value; }
    }

    /// <summary>
    /// Unpacks in constructor order, e.g. var (rMin, rMax, dMin, dMax) = limits.
    /// </summary>
    public void Deconstruct(
        out double ResistivityMinimum,
        out double ResistivityMaximum,
        out double DepthMinimum,
        out double DepthMaximum)
    {
        ResistivityMinimum = this.ResistivityMinimum;
        ResistivityMaximum = this.ResistivityMaximum;
        DepthMinimum = this.DepthMinimum;
        DepthMaximum = this.DepthMaximum;
    }
}
