/*
 * Holds MinimumPoints, the only setting of the enough-points filter for one moment. Neither moment
 * in FilterSettings sets it, so both start at 1.
 */
using TEMImage.Features.BooleanFiltering.Domain.Interfaces;
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Features.BooleanFiltering.Settings
{
    public class EnoughPointsFilterSettings : IEnoughPointsFilterSettings
    {
        /// <summary>
        /// The declared range is 1 to 10, and the default 1 is its lowest value.
        /// </summary>
        [AppSettingValue(
            DisplayNameKey = "Settings_EnoughPointsFilterSettings_MinimumPoints_DisplayName",
            DescriptionKey = "Settings_EnoughPointsFilterSettings_MinimumPoints_Description",
            Minimum = 1,
            Maximum = 10)]
        public int MinimumPoints { get; set; } = 1;
    }
}
