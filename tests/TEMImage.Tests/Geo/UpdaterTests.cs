/*
 * Checks the Velopack update manager against a release feed in a local folder. A
 * releases.stable.json with one full package is written, the updater settings point at that folder
 * and channel, and a test locator reports the installed package as version 1.0.0. With a licence
 * port whose flags are all false, the check succeeds and reports the newer release and its
 * history, but no allowed update.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TEMImage.Features.Updater.Infrastructure;
using TEMImage.Features.Updater.Service;
using TEMImage.Features.Updater.Settings;
using TEMImage.Shared.ApplicationSettings.Service;
using TEMImage.Shared.ApplicationSettings.Settings;
using TEMImage.Shared.Contracts.License;
using TEMImage.Shared.Services.ApplicationVersion;
using Velopack.Locators;

namespace TEMImage.Tests.Geo;

public class UpdaterTests
{
    /// <summary>The licence state the refusing licence server leaves: nothing checked out.</summary>
    private sealed class NoLicence : ILicenseServiceContract
    {
        /// <summary>
        /// Every flag is false and both dates are DateTime.MinValue, so no check against this
        /// object finds a licence or a support period.
        /// </summary>
        public bool IsCheckedOut => false;
        public bool IsLicenseActive => false;
        public bool IsSupportActive => false;
        public string CustomerName => string.Empty;
        public DateTime SupportExpiry => DateTime.MinValue;
        public DateTime LicenseExpiry => DateTime.MinValue;
        /// <summary>
        /// Permissions come back as the type's default, for example false for a bool.
        /// </summary>
        public TPermission GetPermission<TPermission>(string permissionName) => default!;
        public Task RefreshLicenseStateAsync(CancellationToken ct = default) => Task.CompletedTask;
        public Task ShowLicenseDialogAsync() => Task.CompletedTask;
    }

    [Fact]
    public async Task A_release_in_the_local_feed_is_found_but_not_allowed_without_a_licence()
    {
        var folder = Directory.CreateTempSubdirectory("temimage-feed-").FullName;
        try
        {
            var feed = Directory.CreateDirectory(Path.Combine(folder, "feed")).FullName;
            // The file name carries the channel set below, and the asset's version is far above
            // the locator's 1.0.0, so it counts as newer.
            File.WriteAllText(Path.Combine(feed, "releases.stable.json"), """
                {"Assets":[{"PackageId":"TEMimage","Version":"99.1.0","Type":"Full","FileName":"TEMimage-99.1.0-full.nupkg",
                  "SHA1":"0000000000000000000000000000000000000000","Size":1,"NotesMarkdown":"# 99.1.0\n- New maps"}]}
                """);
            var settings = new ApplicationSettingService(Path.Combine(folder, "preferences.json"),
                NullLogger<ApplicationSettingService>.Instance,
                [new RegisteredFeatureSetting<UpdaterSettings>(NullLogger<RegisteredFeatureSetting<UpdaterSettings>>.Instance)]);
            var updater = settings.RegisterFeatureSetting<UpdaterSettings>();
            // The fetch domain is set to the feed folder, and the channel matches the feed file's
            // name.
            updater.Value = new UpdaterSettings { UpdateFetchDomain = feed, Channel = "stable" };

            var manager = new VelopackUpdateManagerAdapter(new LicensePortAdapter(new NoLicence()), updater,
                NullLogger<VelopackUpdateManagerAdapter>.Instance, new ApplicationVersionProvider(), new UpdateSchedule(),
                new TestVelopackLocator("TEMimage", "1.0.0", Path.Combine(folder, "packages"), null));

            var result = await manager.CheckForUpdatesAsync();

            // Finding a release and allowing it are separate results, so the check succeeds even
            // though nothing is allowed.
            Assert.True(result.IsSuccessful);
            Assert.Equal("99.1.0", result.LatestPublishedUpdate?.Version);
            // The licence check stays in force: nothing may be installed without one.
            Assert.Null(result.LatestAllowedUpdate);
            Assert.Contains(result.ReleaseHistory, release => release.Version == "99.1.0");
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
