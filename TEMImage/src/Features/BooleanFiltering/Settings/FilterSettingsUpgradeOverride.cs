using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Text.Json.Nodes;
using TEMImage.Features.BooleanFiltering.Settings;
using TEMImage.Shared.ApplicationSettings.Attributes;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Service;

namespace TEMImage.Features.BooleanFiltering.Settings
{
    /// <summary>
    /// Restores the out-of-the-box defaults for the FilterSettings feature, which added
    /// the Minimum Gates filter to both moments.
    /// </summary>
    public static class FilterSettingsUpgradeOverride
    {
        /// <summary>
        /// Resolved once from the feature attribute, so it matches the key the settings service
        /// stores FilterSettings under.
        /// </summary>
        private static readonly string FilteringKey =
            AppSettingTypeExtensions.Feature(typeof(FilterSettings));

        private const string LowMomentKey = "lowMoment";
        private const string HighMomentKey = "highMoment";
        private const string MinimumGatesKey = "MinimumGatesSettings";

        // Set when this run is a fresh install, so the defaults are applied on the first run
        // as well as after an upgrade.
        private static bool _isFreshInstall;

        /// <summary>
        /// Flags this run as a fresh install so ApplyDefaultsIfNeeded overrides regardless of
        /// whether the settings file already carries the new shape.
        /// </summary>
        public static void MarkFreshInstall()
        {
            // Must run before ApplyDefaultsIfNeeded, which reads this flag; it is never cleared.
            _isFreshInstall = true;
        }

        /// <summary>
        /// Overrides the FilterSettings shipped defaults when the stored settings lack the
        /// Minimum Gates settings in either moment or this is a fresh install.
        /// </summary>
        public static void ApplyDefaultsIfNeeded(IServiceProvider services)
        {
            var logger = services.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(FilterSettingsUpgradeOverride).FullName!);

            try
            {
                // Read before the flag check so the log line can report both reasons.
                var minimumGatesMissing = !MinimumGatesSettingsPresent(services.GetRequiredService<IAppSettings>());

                // Stored settings that already hold both minimum-gates blocks are kept unless this
                // is a fresh install.
                if (!_isFreshInstall && !minimumGatesMissing)
                    return;

                // isOldDefault always returns true, as the decision was made above, so the whole
                // feature is replaced with new defaults, user edits included.
                SettingsUpgrade.ApplyIfNeeded<FilterSettings>(
                    services,
                    isOldDefault: _ => true,
                    updateToNewDefaults: _ => new FilterSettings());

                logger.LogInformation("Applied filter settings defaults (fresh install: {IsFreshInstall}, minimum gates missing: {MinimumGatesMissing})", _isFreshInstall, minimumGatesMissing);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to apply filter-settings defaults");
            }
        }

        private static bool MinimumGatesSettingsPresent(IAppSettings appSettings)
        {
            // When the settings store exposes no JSON the check reports present, so no override
            // happens outside a fresh install.
            if (appSettings is not IJsonSetting jsonSetting)
                return true;

            // A missing or non-object feature node counts as absent and leads to the defaults
            // being written.
            if (!jsonSetting.TryGetJsonNode(FilteringKey, out JsonNode? node)
                || node is not JsonObject filtering)
                return false;

            // Both moments must carry the block; lacking it in either one triggers the reset.
            return HasMinimumGates(filtering, LowMomentKey) && HasMinimumGates(filtering, HighMomentKey);
        }

        private static bool HasMinimumGates(JsonObject filtering, string momentKey)
        {
            return filtering[momentKey] is JsonObject moment
                && moment.ContainsKey(MinimumGatesKey);
        }
    }
}
