/*
 * Top-level settings object for the feature. It is registered through RegisterSettings, and other
 * code reads it as ISettingReader<IFilterSettings>. It holds one FilterSettingsMoment for each of
 * the two moments. Each moment gets its own defaults for the Tx, Slope, Std and MinimumGates
 * blocks, and every other block keeps the defaults of its own class.
 */
using TEMImage.Features.BooleanFiltering.Domain.Interfaces;
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Features.BooleanFiltering.Settings
{
    [AppSettingsFeature(
        FeatureNameKey = "Settings_FilterSettings_FeatureName",
        DescriptionKey = "Settings_FilterSettings_FeatureDescription",
        AllowRestoreDefaults = true)]
    public class FilterSettings : IFilterSettings
    {
        /// <summary>
        /// FilterSettingsUpgradeOverride looks up stored settings under the exact names highMoment
        /// and lowMoment, so renaming either property would defeat its check.
        /// </summary>
        [AppSettingsCategory(
            CategoryNameKey = "Settings_FilterSettings_highMoment_CategoryName",
            DescriptionKey = "Settings_FilterSettings_highMoment_CategoryDescription")]
        public FilterSettingsMoment highMoment { get; set; } = new FilterSettingsMoment()
        {
            TxSettings = new TxFilterSettings() { Tolerance = 11 },
            SlopeSettings = new SlopeFilterSettings() { FromTime = 0.00003, BackStep = 0, Threshold = 1.5 },
            StdSettings = new StdFilterSettings() { FromTime = 0.00005, Maximum = 0.5 },
            MinimumGatesSettings = new MinimumGatesFilterSettings() { Minimum = 3 }
        };
        /// <summary>
        /// Each block here is a whole new object, so any property not set keeps its class default.
        /// For example, the high Slope block ends with FromTime 0.00003, BackStep 0, Threshold 1.5
        /// and Enabled true.
        /// </summary>
        public IFilterSettingsMoment HighMoment => highMoment; //IFilterSettings contract

        [AppSettingsCategory(
            CategoryNameKey = "Settings_FilterSettings_lowMoment_CategoryName",
            DescriptionKey = "Settings_FilterSettings_lowMoment_CategoryDescription")]
        public FilterSettingsMoment lowMoment { get; set; } = new FilterSettingsMoment()
        {
            TxSettings = new TxFilterSettings() { Tolerance = 22 },
            SlopeSettings = new SlopeFilterSettings() { FromTime = 0.00002, BackStep = 1, Threshold = 1.5 },
            StdSettings = new StdFilterSettings() { FromTime = 0.00003, Maximum = 0.4 },
            MinimumGatesSettings = new MinimumGatesFilterSettings() { Minimum = 2 }
        };
        /// <summary>
        /// Returns the same instance as lowMoment, so assigning a new lowMoment changes what this
        /// property returns.
        /// </summary>
        public IFilterSettingsMoment LowMoment => lowMoment; //IFilterSettings contract
    }
}
