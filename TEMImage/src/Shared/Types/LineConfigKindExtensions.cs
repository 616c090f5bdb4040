namespace TEMImage.Shared.Types;

/// <summary>
/// Extension methods for <see cref="LineConfigKind"/>.
/// </summary>
public static class LineConfigKindExtensions
{
    /// <summary>
    /// True for the partition kinds, i.e. every kind except
    /// <see cref="LineConfigKind.DrawnOverlapping"/>, whose regions may overlap.
    /// </summary>
    public static bool IsPartition(this LineConfigKind kind) =>
        kind != LineConfigKind.DrawnOverlapping;
}
