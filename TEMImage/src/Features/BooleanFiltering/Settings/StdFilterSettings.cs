/*
 * Settings for the std filter: a start time, an on/off flag and an upper limit. FromTime has no
 * initializer, so FilterSettings supplies it: 0.00005 for the high moment and 0.00003 for the low.
 */
using TEMImage.Features.BooleanFiltering.Domain.Interfaces;
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Features.BooleanFiltering.Settings
{
    public class StdFilterSettings : IStdFilterSettings
    {
        [AppSettingValue(
            DisplayNameKey = "Settings_StdFilterSettings_FromTime_DisplayName",
            DescriptionKey = "Settings_StdFilterSettings_FromTime_Description",
            Minimum = 0.0,
            Maximum = 1.0)]
        public double FromTime { get; set; }

        [AppSettingValue(
            DisplayNameKey = "Settings_StdFilterSettings_Enabled_DisplayName",
            DescriptionKey = "Settings_StdFilterSettings_Enabled_Description")]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Stored as a fraction from 0 to 1 and flagged for percent display. FilterSettings sets
        /// 0.5 for the high moment and 0.4 for the low.
        /// </summary>
        [AppSettingValue(
            DisplayNameKey = "Settings_StdFilterSettings_Maximum_DisplayName",
            DescriptionKey = "Settings_StdFilterSettings_Maximum_Description",
            DisplayAsPercent = true,
            Minimum = 0.0,
            Maximum = 1.0)]
        public double Maximum { get; set; } = 0.5;
    }
}
