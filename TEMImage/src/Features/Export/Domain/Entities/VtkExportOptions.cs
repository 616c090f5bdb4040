namespace TEMImage.Features.Export.Domain.Entities;

/// <summary>
/// Options controlling the perimeter interpolation step applied before
/// extruding a volume VTK surface into a 3-D VTK or a VTM multi-block.
/// </summary>
/// <param name="Interpolate">
/// <c>true</c> when the perimeter should be subdivided before extrusion.
/// </param>
public sealed record VtkExportOptions(bool Interpolate, bool MaskBelowDoi = true)
{
    /// <summary>Default options — interpolation enabled.</summary>
    public static VtkExportOptions Default { get; } = new(Interpolate: true);
}
