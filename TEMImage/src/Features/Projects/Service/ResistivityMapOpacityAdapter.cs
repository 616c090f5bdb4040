using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Shared.Contracts.MeanResistivityMaps;

namespace TEMImage.Features.Projects.Service;

/// <summary>
/// Projects-side implementation of <see cref="IResistivityMapOpacityPort"/> that
/// delegates to the feature-agnostic <see cref="IResistivityMapOpacityContract"/>.
/// </summary>
public sealed class ResistivityMapOpacityAdapter : IResistivityMapOpacityPort
{
    /// <summary>
    /// Pure pass-through; any clamping or default opacity values come from the contract, not here.
    /// </summary>
    private readonly IResistivityMapOpacityContract _contract;

    /// <summary>Initializes a new instance of <see cref="ResistivityMapOpacityAdapter"/>.</summary>
    /// <param name="contract">The feature-agnostic opacity contract.</param>
    public ResistivityMapOpacityAdapter(IResistivityMapOpacityContract contract)
    {
        _contract = contract;
    }

    /// <inheritdoc/>
    public float GetOpacity(long gridSetId) => _contract.GetOpacity(gridSetId);

    /// <inheritdoc/>
    public void SetOpacity(long gridSetId, float opacity) => _contract.SetOpacity(gridSetId, opacity);

    /// <inheritdoc/>
    public void ClearOpacity(long gridSetId) => _contract.ClearOpacity(gridSetId);
}
