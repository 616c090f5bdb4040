/*
 * Runs at startup to find a downloaded full package that is newer than the installed version and
 * still sits in the local packages folder, meaning it was not applied when the application
 * restarted. It deletes that package, logs an error and keeps its version in FailedUpdateVersion
 * until Forget clears it. Any exception during the check is logged and treated as no failed
 * update.
 */
using System.IO;

using Velopack;
using Velopack.Locators;
using Velopack.Logging;

namespace TEMImage.Features.Updater.Infrastructure;

public static class FailedUpdateDetector
{
    public static string? FailedUpdateVersion { get; private set; }

    public static void DetectAfterRestart() => FailedUpdateVersion = RemoveFailedUpdate(VelopackLocator.Current);

    public static void Forget() => FailedUpdateVersion = null;

    internal static string? RemoveFailedUpdate(IVelopackLocator locator)
    {
        try
        {
            SemanticVersion? installedVersion = locator.CurrentlyInstalledVersion;
            VelopackAsset? latestPackage = locator.GetLatestLocalFullPackage();
            // A missing installed version, no local package, or a package at or below the
            // installed version all count as no failed update.
            if (installedVersion is null ||
                latestPackage is null ||
                latestPackage.Version.CompareTo(installedVersion) <= 0)
            {
                return null;
            }

            string? packagesDir = locator.PackagesDir;
            // Without a packages folder nothing is deleted, but the version is still logged and
            // reported.
            if (packagesDir is not null)
            {
                File.Delete(Path.Combine(packagesDir, latestPackage.FileName));
            }

            locator.Log.Log(
                VelopackLogLevel.Error,
                $"Update {latestPackage.Version} was downloaded but could not be installed when the application was restarted. " +
                "The package was removed so the install is not retried at every start.",
                null);
            return latestPackage.Version.ToString();
        }
        catch (Exception exception)
        {
            locator.Log.Log(VelopackLogLevel.Error, "Checking for an update that could not be installed failed", exception);
            return null;
        }
    }
}
