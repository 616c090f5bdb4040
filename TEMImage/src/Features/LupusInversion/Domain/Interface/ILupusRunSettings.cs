/*
 * Read-only set of options for one inversion run: constraint mode and strengths, moment selection,
 * data space, layer discretisation, start resistivity, and iteration and process limits.
 */
using TEMImage.Features.LupusInversion.Domain.Entities;

namespace TEMImage.Features.LupusInversion.Domain.Interface;

public interface ILupusRunSettings
{
    ConstraintMode InversionConstraintMode { get; }
    MomentSelection MomentSelection { get; }
    /// <summary>
    /// Lateral and vertical constraints each pair a Constraints value with a factor and a norm
    /// type. The lateral side adds auto-scaling and reference options.
    /// </summary>
    Constraints LateralConstraints { get; }
    double LateralConstraintFactor { get; }
    Constraints VerticalConstraints { get; }
    double VerticalConstraintFactor { get; }
    NormType VerticalConstraintNormType { get; }
    NormType LateralConstraintNormType { get; }
    bool LateralConstraintAutoScale { get; }
    double LateralConstraintAutoScalePower { get; }
    double LateralConstraintRefDistance { get; }
    bool LateralConstraintElevationRef { get; }
    double SciMaxDistance { get; }
    double MaxDoiCalculationBase { get; }
    double MaxDoiCalculationPower { get; }
    DataSpace DataSpace { get; }
    int NumberOfLayers { get; }
    double FirstLayerThickness { get; }
    int LastLayerBoundary { get; }
    /// <summary>
    /// Nullable, so a run can leave the start resistivity unset.
    /// </summary>
    double? StartResistivity { get; }
    int MaximumIterations { get; }
    int MaxNumberOfProcesses { get; }
}
