namespace TEMImage.Shared.Contracts.MeanResistivityMaps;

/// <summary>
/// Per-grid-set opacity state for resistivity map rasters, persisted to the database so
/// the value survives tab switches, layer deletion, and restarts.
/// </summary>
public interface IResistivityMapOpacityContract
{
    /// <summary>
    /// Fallback for grid sets that have no stored opacity.
    /// </summary>
    float DefaultOpacity { get; }
    float GetOpacity(long gridSetId);
    void SetOpacity(long gridSetId, float opacity);
    /// <summary>
    /// Removes the stored value, so the grid set reverts to DefaultOpacity.
    /// </summary>
    void ClearOpacity(long gridSetId);
}
