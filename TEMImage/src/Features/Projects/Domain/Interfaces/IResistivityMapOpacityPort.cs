namespace TEMImage.Features.Projects.Domain.Interfaces;

/// <summary>
/// Decouples the Projects feature from any backing service that actually owns
/// the per-grid-set opacity map (key = grid set id, value = opacity).
/// </summary>
public interface IResistivityMapOpacityPort
{
    /// <summary>
    /// Returns the current opacity ∈ [0,1] for the given grid set.
    /// 0 = invisible, 1 = fully opaque.
    /// </summary>
    float GetOpacity(long gridSetId);

    /// <summary>
    /// Sets the opacity for that grid set.
    /// </summary>
    void SetOpacity(long gridSetId, float opacity);

    /// <summary>
    /// Removes the stored opacity entry for that grid set.
    /// </summary>
    void ClearOpacity(long gridSetId);
}
