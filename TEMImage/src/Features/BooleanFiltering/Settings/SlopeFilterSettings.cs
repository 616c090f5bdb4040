/*
 * Settings for the slope filter: a start time, a back step, a threshold and an on/off flag.
 * FromTime and BackStep have no initializer, so their shipped values come from FilterSettings:
 * 0.00003 and 0 for the high moment, 0.00002 and 1 for the low.
 */
using TEMImage.Features.BooleanFiltering.Domain.Interfaces;
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Features.BooleanFiltering.Settings
{
    public class SlopeFilterSettings : ISlopeFilterSettings
    {
        [AppSettingValue(
            DisplayNameKey = "Settings_SlopeFilterSettings_FromTime_DisplayName",
            DescriptionKey = "Settings_SlopeFilterSettings_FromTime_Description",
            Minimum = 0.0,
            Maximum = 1.0)]
        public double FromTime { get; set; }

        /// <summary>
        /// The declared range is 0 to 100, and the low moment's 1 is the only nonzero default.
        /// </summary>
        [AppSettingValue(
            DisplayNameKey = "Settings_SlopeFilterSettings_BackStep_DisplayName",
            DescriptionKey = "Settings_SlopeFilterSettings_BackStep_Description",
            Minimum = 0,
            Maximum = 100)]
        public int BackStep { get; set; }

        [AppSettingValue(
            DisplayNameKey = "Settings_SlopeFilterSettings_Enabled_DisplayName",
            DescriptionKey = "Settings_SlopeFilterSettings_Enabled_Description")]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Both moments set Threshold to 1.5, the same as this initializer, so the class default
        /// and the shipped defaults agree.
        /// </summary>
        [AppSettingValue(
            DisplayNameKey = "Settings_SlopeFilterSettings_Threshold_DisplayName",
            DescriptionKey = "Settings_SlopeFilterSettings_Threshold_Description",
            Minimum = 0.0,
            Maximum = 10.0)]
        public double Threshold { get; set; } = 1.5;
    }
}
