namespace TEMImage.Shared.Contracts.LupusInversion;

/// <summary>
/// Data-fit columns for a single model, keyed by model id.
/// </summary>
public interface IInversionDataFitContract
{
    /// <summary>Loads the per-station predicted + observed inversion data-fit columns for a single model.</summary>
    Task<InversionModelDataFitDto> GetModelDataFitAsync(long modelId, CancellationToken ct = default);
}
