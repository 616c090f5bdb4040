/*
 * Gives export code the model plot's color scale settings, or fixed defaults when no display
 * settings contract is supplied.
 */
using TEMImage.Features.Export.Domain.Interfaces;
using TEMImage.Shared.Contracts.ModelPlot;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Export.Service;

public sealed class ColorScaleSettingsPortAdapter : IColorScaleSettingsPort
{
    private readonly IModelPlotDisplaySettingsContract? _contract;

    /// <summary>
    /// Chaining to null makes every property return its fallback: range 1 to 1000, the Jet map, not
    /// flipped.
    /// </summary>
    public ColorScaleSettingsPortAdapter() : this(null)
    {
    }

    public ColorScaleSettingsPortAdapter(IModelPlotDisplaySettingsContract? contract)
    {
        _contract = contract;
    }

    /// <summary>
    /// Values are read from the contract on every access rather than captured once.
    /// </summary>
    public double ColorScaleMin => _contract?.ColorScaleMin ?? 1.0;
    public double ColorScaleMax => _contract?.ColorScaleMax ?? 1000.0;
    public bool IsColorMapFlipped => _contract?.IsColorMapFlipped ?? false;
    public ColorMapKind SelectedColorMap => _contract?.SelectedColorMap ?? ColorMapKind.Jet;
}
