namespace TEMImage.Features.LupusInversion.Domain.Entities
{
    public static class ConstraintsExtensions
    {
        /// <summary>
        /// Provides the Constraints value for Lateral Horizontal Constraints
        /// based on the selected level. These values were empirically derived.
        /// </summary>
        public static double GetLateralConstraintValue(this Constraints constraint, ConstraintMode mode)
        {
            // Lateral strength depends on the mode; only LCI and SCI are supported and any other
            // mode throws.
            if (mode == ConstraintMode.LCI)
            {
                return constraint switch
                {
                    Constraints.Loose => 1.5,
                    Constraints.Normal => 1.3,
                    Constraints.Strict => 1.1,
                    _ => throw new ArgumentOutOfRangeException(nameof(constraint), constraint, null)
                    };
            }else if (mode == ConstraintMode.SCI)
            {
                // SCI uses larger values than LCI at every level, for example Normal gives 1.5
                // here against 1.3 for LCI.
                return constraint switch
                {
                    Constraints.Loose => 1.8,
                    Constraints.Normal => 1.5,
                    Constraints.Strict => 1.2,
                    _ => throw new ArgumentOutOfRangeException(nameof(constraint), constraint, null)
                };
            }
            else
            {
                throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }
        }

        /// <summary>
        /// Provides the Constraints value for Vertical Constraints
        /// based on the selected level. These values were empirically derived.
        /// </summary>
        public static double GetVerticalConstraintValue(this Constraints constraint, ConstraintMode mode)
        {
            // The mode is ignored here, so vertical strength depends only on the level, for
            // example Normal gives 2 for every mode.
            return constraint switch
            {
                Constraints.Loose => 3,
                Constraints.Normal => 2,
                Constraints.Strict => 1.5,
                _ => throw new ArgumentOutOfRangeException(nameof(constraint), constraint, null)
            };
        }
        
    /// <summary>
    ///     Resolves lateral constraint parameters using user-provided overrides when available.
    ///     If no manual value is set, falls back to empirically derived defaults.
    /// </summary>
    public static double ResolveLateralConstraintValue(this Constraints constraint, ConstraintMode mode, double manualFactor)
    {
        // Any positive manual value wins unchanged; zero or a negative value means none was
        // entered and falls back to the preset.
        if (manualFactor > 0)
            return manualFactor;

        return constraint.GetLateralConstraintValue(mode);
    }

    /// <summary>
    ///     Resolves vertical constraint parameters using user-provided overrides when available.
    ///     If no manual value is set, falls back to empirically derived defaults.
    /// </summary>
    public static double ResolveVerticalConstraintValue(this Constraints constraint, ConstraintMode mode, double manualFactor)
    {
        // Same rule as the lateral case: a manual value of 2.5 returns 2.5, while 0 returns the
        // preset for the level.
        if (manualFactor > 0)
            return manualFactor;

        return constraint.GetVerticalConstraintValue(mode);
    }
    }
}
