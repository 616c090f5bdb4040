/*
 * Settings for the spike filter: an on/off flag, a threshold, a window size and an overlap.
 * Neither moment in FilterSettings replaces this block, so both start with Enabled true, Threshold
 * 3.5, WindowSize 20 and Overlap 10.
 */
using TEMImage.Features.BooleanFiltering.Domain.Interfaces;
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Features.BooleanFiltering.Settings
{
    public class SpikeFilterSettings : ISpikeFilterSettings
    {
        [AppSettingValue(
            DisplayNameKey = "Settings_SpikeFilterSettings_Enabled_DisplayName",
            DescriptionKey = "Settings_SpikeFilterSettings_Enabled_Description")]
        public bool Enabled { get; set; } = true;

        [AppSettingValue(
            DisplayNameKey = "Settings_SpikeFilterSettings_Threshold_DisplayName",
            DescriptionKey = "Settings_SpikeFilterSettings_Threshold_Description",
            Minimum = 0.0,
            Maximum = 10.0)]
        public double Threshold { get; set; } = 3.5;

        /// <summary>
        /// The default of 20 lies near the low end of the declared 10 to 100 range.
        /// </summary>
        [AppSettingValue(
            DisplayNameKey = "Settings_SpikeFilterSettings_WindowSize_DisplayName",
            DescriptionKey = "Settings_SpikeFilterSettings_WindowSize_Description",
            Minimum = 10,
            Maximum = 100)]
        public int WindowSize { get; set; } = 20;

        [AppSettingValue(
            DisplayNameKey = "Settings_SpikeFilterSettings_Overlap_DisplayName",
            DescriptionKey = "Settings_SpikeFilterSettings_Overlap_Description",
            Minimum = 0,
            Maximum = 100)]
        public int Overlap { get; set; } = 10;
    }
}
