namespace TEMImage.Features.MeanResistivityMaps.Domain.Interfaces {
    /// <summary>
    /// Represents the result of a spatial interpolation operation.
    /// </summary>
    public sealed record InterpolationResult(
        double[,] Grid, 
        double MinX, 
        double MinY, 
        double MaxX, 
        double MaxY, 
        bool UsedFallbackVariogram = false
    );
}
