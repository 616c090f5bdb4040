/*
 * Holds the gate count and on/off flag for the minimum gates filter of one moment. FilterSettings
 * sets the count to 3 for the high moment and 2 for the low moment.
 */
using TEMImage.Features.BooleanFiltering.Domain.Interfaces;
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Features.BooleanFiltering.Settings
{
    public class MinimumGatesFilterSettings : IMinimumGatesFilterSettings
    {
        /// <summary>
        /// The declared range is 1 to 10, and both values FilterSettings assigns, 3 and 2, lie
        /// inside it.
        /// </summary>
        [AppSettingValue(
            DisplayNameKey = "Settings_MinimumGatesFilterSettings_Minimum_DisplayName",
            DescriptionKey = "Settings_MinimumGatesFilterSettings_Minimum_Description",
            Minimum = 1,
            Maximum = 10)]
        public int Minimum { get; set; }

        [AppSettingValue(
            DisplayNameKey = "Settings_MinimumGatesFilterSettings_Enabled_DisplayName",
            DescriptionKey = "Settings_MinimumGatesFilterSettings_Enabled_Description")]
        public bool Enabled { get; set; } = true;
    }
}
