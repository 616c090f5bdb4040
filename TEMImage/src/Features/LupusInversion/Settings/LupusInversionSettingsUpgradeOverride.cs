/*
 * Migrates stored Lupus inversion settings after an upgrade. For each of three version thresholds
 * the settings version history reports as passed, it asks SettingsUpgrade to change stored
 * settings that match a predicate. The new value comes from a freshly built
 * LupusInversionSettings, so that class's initializers decide what is written: 7 retention days, 0
 * for the reference distance and false for the elevation reference. The steps run in order inside
 * one try block. An exception is logged and not rethrown, and it skips any later steps.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Velopack;
using TEMImage.Features.LupusInversion.Settings;
using TEMImage.Shared.ApplicationSettings.Service;

namespace TEMImage.Features.LupusInversion.Settings;

/// <summary>
/// Migrates the Lupus inversion settings from their old default values to the new ones
/// when the settings version history shows an upgrade past the relevant version -
/// see <see cref="Shared.ApplicationSettings.Service.SettingsVersionHistory"/>.
/// </summary>
public static class LupusInversionSettingsUpgradeOverride
{
	private const int PreviousRunFolderRetentionDays = 30;
	private const double PreviousLateralConstraintRefDistance = 100.0;

	/// <summary>
	/// Prerelease versions mark the last release for each old default, so the version history
	/// decides whether a migration applies.
	/// </summary>
	private static readonly SemanticVersion LastVersionWithThirtyDayRetention = SemanticVersion.Parse("26.3.1-rc.7");
	private static readonly SemanticVersion LastVersionWithFixedRefDistance = SemanticVersion.Parse("26.3.3-rc.7");
	private static readonly SemanticVersion LastVersionWithElevationReferenceOn = SemanticVersion.Parse("26.3.3-rc.12");

	public static void ApplyDefaultsIfNeeded(IServiceProvider services)
    {
        ILogger logger = services.GetRequiredService<ILoggerFactory>()
            .CreateLogger(typeof(LupusInversionSettingsUpgradeOverride).FullName!);

        try
        {
            SettingsVersionHistory versionHistory = services.GetRequiredService<SettingsVersionHistory>();
            // Built only to read its initializer defaults. Changing those initializers changes
            // what these migrations write.
            LupusInversionSettings inversionSettings = new();

            if (versionHistory.IsUpgradePast(LastVersionWithThirtyDayRetention))
            {
                bool updated = SettingsUpgrade.ApplyIfNeeded<LupusInversionSettings>(
                    services,
                    isOldDefault: settings =>
                        settings.RunFolderRetentionDays == PreviousRunFolderRetentionDays,
                    updateToNewDefaults: settings =>
                    {
                        settings.RunFolderRetentionDays = inversionSettings.RunFolderRetentionDays;
                        return settings;
                    });

                if (updated)
                {
                    logger.LogInformation("Updated Lupus inversion run-folder retention from {PreviousDays} to {RetentionDays} days.",
                        PreviousRunFolderRetentionDays, inversionSettings.RunFolderRetentionDays);
                }
            }

            if (versionHistory.IsUpgradePast(LastVersionWithFixedRefDistance))
            {
	            bool updated = SettingsUpgrade.ApplyIfNeeded<LupusInversionSettings>(
		            services,
		            isOldDefault: settings =>
			            settings.LateralConstraintRefDistance == PreviousLateralConstraintRefDistance,
		            updateToNewDefaults: settings =>
		            {
			            settings.LateralConstraintRefDistance = inversionSettings.LateralConstraintRefDistance;
			            return settings;
		            });

	            if (updated)
	            {
		            logger.LogInformation("Updated the Lupus inversion lateral constraint reference distance from {PreviousDistance} m to automatic.",
			            PreviousLateralConstraintRefDistance);
	            }
            }

            if (versionHistory.IsUpgradePast(LastVersionWithElevationReferenceOn))
            {
	            bool updated = SettingsUpgrade.ApplyIfNeeded<LupusInversionSettings>(
			            services,
			            isOldDefault: settings =>
				            settings.LateralConstraintElevationRef != inversionSettings.LateralConstraintElevationRef,
			            updateToNewDefaults: settings =>
			            {
				            settings.LateralConstraintElevationRef = inversionSettings.LateralConstraintElevationRef;
				            return settings;
			            });

	            if (updated)
	            {
		            logger.LogInformation("Switched off the Lupus inversion lateral constraint elevation reference, its new default.");
	            }
            }
        }
        catch (Exception ex)
        {
            // The error is logged without rethrowing, so a failed migration does not reach the
            // caller, and the settings keep whatever earlier steps wrote.
            logger.LogError(ex, "Failed to update Lupus inversion settings defaults.");
        }
    }
}
