namespace TEMImage.Features.LupusInversion.Domain.Entities;

/// <summary>
/// Stores LupusInversion option overrides for a project or batch run.
/// </summary>
public sealed record InversionRunSettings
{
    /// <summary>Constraint mode.</summary>
    public ConstraintMode? ConstraintMode { get; init; }

    /// <summary>Data space used by the forward operator.</summary>
    public DataSpace? DataSpace { get; init; }

    /// <summary>Maximum number of Occam iterations.</summary>
    public int? MaximumIterations { get; init; }

    /// <summary>Maximum number of parallel processes.</summary>
    public int? MaximumNumberOfProcesses { get; init; }

    /// <summary>Lateral constraints.</summary>
    public Constraints? LateralConstraints { get; init; }

    /// <summary>Lateral constraint factor.</summary>
    public double? LateralConstraintFactor { get; init; }

    /// <summary>Vertical constraints.</summary>
    public Constraints? VerticalConstraints { get; init; }

    /// <summary>Vertical constraint factor.</summary>
    public double? VerticalConstraintFactor { get; init; }

    /// <summary>Norm used for lateral constraints.</summary>
    public NormType? LateralConstraintNormType { get; init; }

    /// <summary>Norm used for vertical constraints.</summary>
    public NormType? VerticalConstraintNormType { get; init; }

    /// <summary>Reference distance for lateral constraints in meters.</summary>
    public double? LateralConstraintRefDistance { get; init; }

    /// <summary>Whether elevation is used as the lateral constraint reference.</summary>
    public bool? LateralConstraintElevationRef { get; init; }

    /// <summary>Whether lateral constraint automatic scaling is enabled.</summary>
    public bool? LateralConstraintAutoScale { get; init; }

    /// <summary>Lateral constraint automatic scaling power.</summary>
    public double? LateralConstraintAutoScalePower { get; init; }

    /// <summary>Sensitivity cutoff maximum integration distance in meters.</summary>
    public double? SciMaxDistance { get; init; }

    /// <summary>Number of layers.</summary>
    public int? NumberOfLayers { get; init; }

    /// <summary>First layer boundary in meters.</summary>
    public double? FirstLayerBoundary { get; init; }

    /// <summary>Last layer boundary in meters.</summary>
    public double? LastLayerBoundary { get; init; }

    /// <summary>Initial resistivity model setting.</summary>
    public StartResistivitySetting? StartResistivity { get; init; }
}
