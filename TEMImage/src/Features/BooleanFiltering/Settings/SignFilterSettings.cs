/*
 * A single on/off flag for the sign filter. It has no initializer and neither moment sets it, so
 * both moments start with it off.
 */
using TEMImage.Features.BooleanFiltering.Domain.Interfaces;
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Features.BooleanFiltering.Settings
{
    public class SignFilterSettings : ISignFilterSettings
    {
        [AppSettingValue(
            DisplayNameKey = "Settings_SignFilterSettings_Enabled_DisplayName",
            DescriptionKey = "Settings_SignFilterSettings_Enabled_Description")]
        public bool Enabled { get; set; }
    }
}
