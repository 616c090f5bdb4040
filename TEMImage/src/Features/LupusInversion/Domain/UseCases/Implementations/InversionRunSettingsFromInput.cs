/*
 * Rebuilds the settings a run used from what was stored: nullable flags in LupusSettings map to
 * nullable enum choices, and the first model position supplies layer count, boundaries, constraint
 * factors and start resistivity. Constraint factors are matched back to Constraints presets for
 * the active mode, and the start resistivity counts as custom only when it differs from the
 * datasets' median apparent resistivity. Without a first model, every model-derived value comes
 * out null.
 */
using TEMImage.Features.LupusInversion.Domain.Entities;

namespace TEMImage.Features.LupusInversion.Domain.UseCases.Implementations;

/// <summary>
/// Assembles an inversion run's <see cref="InversionRunSettings"/> from its persisted
/// <see cref="LupusSettings"/> and its first model-position's
/// start model (layer boundaries, start resistivity and the effective lateral/vertical constraint
/// factors actually used).
/// </summary>
public static class InversionRunSettingsFromInput
{
    /// <summary>
    /// Used as a relative bound in AreEqual but as an absolute bound in MatchPreset.
    /// </summary>
    private const double RoundTripTolerance = 1e-9;

    public static InversionRunSettings Derive(LupusSettings lupusSettings, ModelPosition? firstModel)
    {
        // Thicknesses are per-layer increments, so the first boundary is the first thickness and
        // the last boundary is their sum.
        var thicknesses = firstModel?.StartModel.Thicknesses.ToList() ?? new List<double>();

        // A null SCIConstraints flag leaves the mode unknown, which also makes both preset matches
        // null.
        ConstraintMode? constraintMode = lupusSettings.SCIConstraints switch
        {
            true => ConstraintMode.SCI,
            false => ConstraintMode.LCI,
            null => null,
        };

        // Only the first constraint value is read; the cast to double? makes an empty sequence
        // give null instead of 0.
        double? lateralFactor = firstModel?.LateralConstraintResistivities.Select(v => (double?)v).FirstOrDefault();
        double? verticalFactor = firstModel?.VerticalConstraintResistivities.Select(v => (double?)v).FirstOrDefault();

        // NumberOfLayers counts start resistivities, not thicknesses. LastLayerBoundary is the sum
        // rounded to two decimals with midpoints rounded away from zero, e.g. thicknesses 1.5,
        // 2.25 and 3.125 sum to 6.875 and become 6.88.
        return new InversionRunSettings
        {
            ConstraintMode = constraintMode,
            DataSpace = lupusSettings.LogData switch
            {
                true => DataSpace.Logarithmic,
                false => DataSpace.Linear,
                null => (DataSpace?)null,
            },
            MaximumIterations = lupusSettings.MaximumIterations,
            MaximumNumberOfProcesses = lupusSettings.NumberOfThreads,
            LateralConstraints = MatchPreset(lateralFactor, constraintMode, (c, m) => c.GetLateralConstraintValue(m)),
            LateralConstraintFactor = lateralFactor,
            VerticalConstraints = MatchPreset(verticalFactor, constraintMode, (c, m) => c.GetVerticalConstraintValue(m)),
            VerticalConstraintFactor = verticalFactor,
            LateralConstraintNormType = ToNormType(lupusSettings.NormTypeLateralConstraints),
            VerticalConstraintNormType = ToNormType(lupusSettings.NormTypeVerticalConstraints),
            LateralConstraintRefDistance = lupusSettings.LCReferenceDistance,
            LateralConstraintElevationRef = lupusSettings.LateralConstrainedElevationReference,
            LateralConstraintAutoScale = lupusSettings.LateralConstraintsAutoScale,
            LateralConstraintAutoScalePower = lupusSettings.LateralConstraintsAutoScalePower,
            SciMaxDistance = lupusSettings.SCIMaxDistance,
            NumberOfLayers = firstModel?.StartModel.Resistivities.Count,
            FirstLayerBoundary = thicknesses.Count > 0 ? thicknesses[0] : (double?)null,
            LastLayerBoundary = thicknesses.Count > 0
                ? Math.Round(thicknesses.Sum(), 2, MidpointRounding.AwayFromZero)
                : (double?)null,
            StartResistivity = GetStartResistivity(firstModel),
        };
    }

    /// <summary>
    /// Returns null when there is no start model, a setting with a null value when all layers match
    /// the median, and otherwise a setting holding a layer value.
    /// </summary>
    private static StartResistivitySetting? GetStartResistivity(ModelPosition? firstModel)
    {
        var resistivities = firstModel?.StartModel.Resistivities.ToList() ?? new List<double>();
        // Past this check firstModel cannot be null, because a null model gives an empty list;
        // this is what makes the null-forgiving access below hold.
        if (resistivities.Count == 0) return null;

        // The start model is either derived from the group's MedianApparentResistivity (possibly
        // rounded) or a user-specified layer profile. Detect custom start values by
        // checking whether every layer comes within rounding tolerance of the median.
        double median = firstModel!.Datasets.MedianApparentResistivity();
        double roundedMedian = LupusInputPrecision.StartResistivity(median);
        bool derivedFromMedian = resistivities.All(resistivity => AreEqual(resistivity, roundedMedian))
                                 || resistivities.All(resistivity => AreEqual(resistivity, median));

        // Only resistivities[0] is kept, so a custom profile whose layers differ is reported by
        // its top layer alone.
        return new StartResistivitySetting(derivedFromMedian ? null : resistivities[0]);
    }

    /// <summary>
    /// The allowed difference scales with the larger magnitude, e.g. 100 and 100.00000005 differ by
    /// 5e-8, within about 1e-7, so they count as equal; two zeros are equal too.
    /// </summary>
    private static bool AreEqual(double a, double b) =>
        Math.Abs(a - b) <= RoundTripTolerance * Math.Max(Math.Abs(a), Math.Abs(b));

    /// <summary>Finds the preset <see cref="Constraints"/> enum member whose value (in the given
    /// <paramref name="mode"/>) equals <paramref name="factor"/>.</summary>
    private static Constraints? MatchPreset(
        double? factor,
        ConstraintMode? mode,
        Func<Constraints, ConstraintMode, double> presetValue)
    {
        // Without a factor or a mode there is nothing to match.
        if (factor is null || mode is null) return null;
        // Presets are tried in the order Enum.GetValues returns them and the first within
        // tolerance wins; a factor that matches none gives a null preset while the raw factor is
        // still reported.
        foreach (var preset in Enum.GetValues<Constraints>())
        {
            if (Math.Abs(presetValue(preset, mode.Value) - factor.Value) < RoundTripTolerance)
                return preset;
        }
        return null;
    }

    /// <summary>
    /// Stored integers that name no NormType member map to null instead of an undefined enum value.
    /// </summary>
    private static NormType? ToNormType(int value) =>
        Enum.IsDefined(typeof(NormType), value) ? (NormType)value : null;
}
