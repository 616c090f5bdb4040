/*
 * Holds the persisted settings of the Lupus inversion feature, and its attributes tell the
 * settings framework how to label, bound, round and default each property. The one class
 * implements both the run-settings and executable-settings interfaces, which the feature
 * registration maps onto the same reader. Several numeric settings carry AutoManual, and their
 * descriptions tie the value 0 to automatic behaviour, with ManualDefault as the manual value.
 * Each constraint enum names the factor property that holds its manual value. FirstLayerBoundary
 * is an integer view over FirstLayerThickness, kept for reading older stored values. The upgrade
 * override builds a new instance to read its initializers as the current defaults.
 */
using System;
using TEMImage.Shared.ApplicationSettings.Attributes;
using TEMImage.Shared.ApplicationSettings.Service;
using TEMImage.Features.LupusInversion.Domain.Entities;
using TEMImage.Shared.Utilities;

namespace TEMImage.Features.LupusInversion.Settings
{
	[AppSettingsFeature(
		FeatureName = "LupusInversion",
		FeatureNameKey = "Settings_LupusInversionSettings_FeatureName",
		Description = "Settings for the Lupus inversion feature",
		AllowRestoreDefaults = true
	)]
	public class LupusInversionSettings : Domain.Interface.ILupusRunSettings, Domain.Interface.ILupusExecutableSettings
	{

		#region AppSettings

		[AppSettingValue(Description = "Path to lupus inversion", DeveloperSetting = true)]
		public string? LupusInversionPath { get; set; }

		/// <summary>
		/// The null! initializer only quiets the nullable warning. The property stays null until a
		/// value is assigned, so code reading it before settings load must allow for null.
		/// </summary>
		[AppSettingValue(Description = "Application to execute lupus inversion with i.e. 'python'(only meant for development)", DeveloperSetting = true)]
		public string ExecuteLupusWith { get; set; } = null!;

		[AppSettingValue(Description = "Argument to use when calling lupus", DeveloperSetting = true)]
		public string? LupusArguments { get; set; } = null!;

		[AppSettingValue(Description = "Show the inversion engine's console window while it runs", DeveloperSetting = true)]
		public bool ShowInversionEngineConsole { get; set; } = false;

		// Inversion settings
		[AppSettingValue(DisplayName = "Constraint mode", Description = "The depth of the last layer's boundary in meters")]
		public ConstraintMode InversionConstraintMode { get; set; }

		/// <summary>
		/// There is no initializer, so a new instance holds 0, which the description ties to using
		/// the preset chosen in LateralConstraints.
		/// </summary>
		[AppSettingValue(DisplayName = "Lateral constraint factor",
			Description = "The lateral constraint factor used instead of the preset; 0 uses the preset",
			ManualDefault = 1.3,
			Minimum = 1.01,
			Maximum = 100.0)]
		public double LateralConstraintFactor { get; set; }

		[AppSettingValue(DisplayName = "Vertical constraint factor",
			Description = "The vertical constraint factor used instead of the preset; 0 uses the preset",
			ManualDefault = 2.0,
			Minimum = 1.01,
			Maximum = 100.0)]
		public double VerticalConstraintFactor { get; set; }

        /// <summary>
        /// With no initializer this defaults to false, and the upgrade override switches stored
        /// true values to that default.
        /// </summary>
        [AppSettingValue(DisplayName = "Lateral constraint elevation reference",
            Description = "Elevation reference for lateral constraints")]
        public bool LateralConstraintElevationRef { get; set; }

		[AppSettingValue(DisplayName = "Lateral constraint autoscale power",
            Description = "The power the lateral constraints are scaled with; automatic (0) uses 1",
			AutoManual = true,
			ManualDefault = 1.0,
			Minimum = 0.01,
            Maximum = 10.0)]
        public double LateralConstraintAutoScalePower { get; set; }

		/// <summary>
		/// A new instance holds 0, the automatic value, which the upgrade override writes over the
		/// older stored default of 100 m.
		/// </summary>
		[AppSettingValue(DisplayName = "Lateral constraint reference distance (m)",
			Description = "The model spacing the lateral constraint factor applies at; automatic (0) uses the median spacing of the inverted models",
			AutoManual = true,
			ManualDefault = 20.0,
			Minimum = 0.1,
			Maximum = 100_000)]
		public double LateralConstraintRefDistance { get; set; }

		[AppSettingValue(DisplayName = "SCI max distance (m)",
			Description = "The largest distance between models that spatial constraints connect; automatic (0) uses the default of the instrument",
			AutoManual = true,
			ManualDefault = 150.0,
			Minimum = 1,
			Maximum = 100_000)]
		public double SciMaxDistance { get; set; }

		[AppSettingValue(DisplayName = "Inversion data space", Description = "linear/logarithmic data space to use for inversion", DeveloperSetting = false)]
		public DataSpace DataSpace { get; set; }

		/// <summary>
		/// Legacy property on old versions, kept for reading the existing values.
		/// <para />
		/// Old:
		/// Depth (m)
		/// with min 1, max 1000
		/// (int) value rounded away from zero
		/// </summary>
		public int FirstLayerBoundary
		{
			// Rounds the thickness half away from zero to an integer and clamps it to at least 1.
			// For example, 2.5 gives 3, 0.5 gives 1, and 0.3 rounds to 0 and is raised to 1. The
			// setter stores an integer through FirstLayerThickness, whose rounding leaves it
			// unchanged.
			get => Math.Max(1, (int)Math.Round(FirstLayerThickness, MidpointRounding.AwayFromZero));
			set => FirstLayerThickness = value;
		}

		/// <summary>
		/// Starts at 1.0 m. The initial value is assigned to the field directly and so skips the
		/// setter's rounding.
		/// </summary>
		private double _firstLayerThickness = 1.0;

		/// <summary>
		/// First layer thickness value in meters.
		/// <para />
		/// New: First layer boundary(m) = FirstLayerThickness
		/// with min 0.1, max 1000
		/// (double) -  Rounded to one decimal with MidpointRounding.AwayFromZero
        /// </summary>
        [AppSettingValue(DisplayName = "First layer boundary (m)",
	        Description = "The thickness of the first layer in meters",
	        DisplayNameKey = "Settings_LupusInversionSettings_FirstLayerBoundary_DisplayName",
	        DescriptionKey = "Settings_LupusInversionSettings_FirstLayerBoundary_Description",
	        Minimum = 0.1,
	        Maximum = 1000.0,
	        Decimals = 1)]
        public double FirstLayerThickness
        {
	        get => _firstLayerThickness;
	        // Every assigned value is rounded to one decimal, halves away from zero. For example,
	        // 0.25 becomes 0.3 and 12.34 becomes 12.3, which matches Decimals = 1 on the
	        // attribute.
	        set => _firstLayerThickness = Math.Round(value, 1, MidpointRounding.AwayFromZero);
        }

        // Depth of last layer in meters
        [AppSettingValue(DisplayName = "Last layer boundary (m)", Description = "The depth of the last layer's boundary in meters", Minimum = 1, Maximum = 100_000)]
        public int LastLayerBoundary { get; set; } = 200;

        // The number of layers inverted
        [AppSettingValue(DisplayName = "Number of layers", Description = "How many layers the model should have", Minimum = 2, Maximum = 100)]
		public int NumberOfLayers { get; set; } = 20;

		// Maximum iterations for inversion
		[AppSettingValue(DisplayName = "Maximum iterations", Description = "The maximum number of iterations to perform", Minimum = 1, Maximum = 1000)]
		public int MaximumIterations { get; set; } = 30;

        // Days to keep run folders before cleanup deletes them
        [AppSettingValue(DisplayName = "Run folder retention (days)", Description = "Number of days to keep inversion run folders on disk before automatic cleanup. Set to 0 to disable cleanup.", DeveloperSetting = true)]
        public int RunFolderRetentionDays { get; set; } = 7;

        /// <summary>
        /// Nullable with no initializer, so it starts as null. The description ties automatic to
        /// starting each sounding from its median apparent resistivity, and the manual default is
        /// 40.
        /// </summary>
        [AppSettingValue(
	        DisplayName = "Uniform start resistivity",
            Description = "The resistivity of all layers of all start models; automatic starts each sounding from its median apparent resistivity",
            AutoManual = true,
            ManualDefault = 40.0,
            IsModelValue = true,
            Minimum = 0.01,
            Maximum = 100_000,
            ConductivityDisplayNameKey = "Lupus_StartConductivity_DisplayName",
            ConductivityDescriptionKey = "Lupus_StartConductivity_Description"
		)]
		public double? StartResistivity { get; set; }

		// Run Setup Settings
		[AppSettingValue(Description = "Run lupus in in new process", DeveloperSetting = true)]
		public bool RunLupusInNewProcess { get; set; } = true;

		/// <summary>
		/// The property is an int, while the attribute's bounds and manual default are given as
		/// doubles. With no initializer it starts at 0, which the description calls automatic.
		/// </summary>
		[AppSettingValue(DisplayName = "Maximum number of processes", Description = "Maximum number of processes to create for running inversion, limited to the number of available cores, 0 = automatic", AutoManual = true, ManualDefault = 1.0, Minimum = 1.0, Maximum = 1024.0 )]
		public int MaxNumberOfProcesses { get; set; }

		// Run Configuration Settings
		[AppSettingValue(DisplayName = "Moment", Description = "Which transmitter moments to include in the inversion")]
		public MomentSelection MomentSelection { get; set; } = MomentSelection.Both;

        /// <summary>
        /// nameof keeps the link to the manual factor property correct when that property is
        /// renamed.
        /// </summary>
        [AppSettingValue(DisplayName = "Lateral constraints", Description = "How constrained the model should be in the lateral direction (model to model)", ManualValueProperty = nameof(LateralConstraintFactor))]
		public Constraints LateralConstraints { get; set; } = Constraints.Normal;

		/// <summary>
		/// Links to VerticalConstraintFactor in the same way as the lateral setting links to its
		/// factor.
		/// </summary>
		[AppSettingValue(DisplayName = "Vertical constraints", Description = "How constrained the model should be in the vertical direction (layer to layer)", ManualValueProperty = nameof(VerticalConstraintFactor))]
		public Constraints VerticalConstraints { get; set; } = Constraints.Normal;

		// Hidden Setting Settings
		[AppSettingValue(DisplayName = "Vertical constraints norm type", Description = "What norm type to use for the vertical constraints")]
		public NormType VerticalConstraintNormType { get; set; } = NormType.Smooth;

        [AppSettingValue(DisplayName = "Lateral constraints norm type", Description = "What norm type to use for the lateral constraints")]
        public NormType LateralConstraintNormType { get; set; } = NormType.Smooth;

        [AppSettingValue(DisplayName = "Use auto scale lateral constraints", Description = "Scale the lateral constraints with the distance between neighbouring models")]
        public bool LateralConstraintAutoScale { get; set; } = true;

        /// <summary>
        /// Per the description, the maximum DOI depth is current^power × base × 1.1. With the
        /// defaults and a current of 100, that is 100^0.2 ≈ 2.512, times 75 ≈ 188.4, times 1.1 ≈
        /// 207.2.
        /// </summary>
        [AppSettingValue(DisplayName = "Max doi calculation base", Description = "The base in the calculation for maximum DOI depth (current^MaxDoiCalculationPower)*MaxDoiCalculationBase*1.1", DeveloperSetting = true)]
        public double MaxDoiCalculationBase { get; set; } = 75.0;

        [AppSettingValue(DisplayName = "Max doi calculation power", Description = "The power in the calculation for maximum DOI depth (current^MaxDoiCalculationPower)*MaxDoiCalculationBase*1.1", DeveloperSetting = true)]
        public double MaxDoiCalculationPower { get; set; } = 0.2;

		#endregion

	}
}
