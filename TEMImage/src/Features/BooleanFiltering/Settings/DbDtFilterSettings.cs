/*
 * Holds the on/off flag and lower limit for the DbDt filter of one moment, read through
 * IDbDtFilterSettings. Neither moment in FilterSettings replaces this block, so both moments start
 * with Enabled true and Minimum 1e-25.
 */
using TEMImage.Features.BooleanFiltering.Domain.Interfaces;
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Features.BooleanFiltering.Settings
{
    public class DbDtFilterSettings : IDbDtFilterSettings
    {
        [AppSettingValue(
            DisplayNameKey = "Settings_DbDtFilterSettings_Enabled_DisplayName",
            DescriptionKey = "Settings_DbDtFilterSettings_Enabled_Description")]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// The default 1e-25 sits at the very bottom of the declared 0 to 1 range.
        /// </summary>
        [AppSettingValue(
            DisplayNameKey = "Settings_DbDtFilterSettings_Minimum_DisplayName",
            DescriptionKey = "Settings_DbDtFilterSettings_Minimum_Description",
            Minimum = 0.0,
            Maximum = 1.0)]
        public double Minimum { get; set; } = 1e-25;
    }
}
