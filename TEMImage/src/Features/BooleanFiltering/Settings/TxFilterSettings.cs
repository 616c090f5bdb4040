/*
 * Holds the tolerance and on/off flag for the Tx filter of one moment. Tolerance has no
 * initializer, so FilterSettings sets it: 11 for the high moment and 22 for the low.
 */
using TEMImage.Features.BooleanFiltering.Domain.Interfaces;
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Features.BooleanFiltering.Settings
{
    public class TxFilterSettings : ITxFilterSettings
    {
        /// <summary>
        /// Unlike StdFilterSettings.Maximum, this value is held on a 0 to 80 scale with
        /// PercentScale 1.0, so 11 is stored as 11, not 0.11.
        /// </summary>
        [AppSettingValue(
            DisplayNameKey = "Settings_TxFilterSettings_Tolerance_DisplayName",
            DescriptionKey = "Settings_TxFilterSettings_Tolerance_Description",
            DisplayAsPercent = true,
            PercentScale = 1.0,
            Minimum = 0.0,
            Maximum = 80.0)]
        public double Tolerance { get; set; }

        [AppSettingValue(
            DisplayNameKey = "Settings_TxFilterSettings_Enabled_DisplayName",
            DescriptionKey = "Settings_TxFilterSettings_Enabled_Description")]
        public bool Enabled { get; set; } = true;
    }
}
