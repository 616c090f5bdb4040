/*
 * Wraps another update source and narrows the release feed it returns to assets allowed by the
 * license. Downloads go straight to the wrapped source. The version ceiling is computed once in
 * the constructor from the support expiry and the installed version, so later feed requests all
 * use the same limit.
 */
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace TEMImage.Features.Updater.Infrastructure;

/// <summary>
/// Restricts Velopack's view of a feed to releases supported by the license.
/// </summary>
internal sealed class LicenseFilteredUpdateSource : IUpdateSource
{
    private readonly IUpdateSource _source;
    private readonly SemanticVersion _maximumSupportedVersion;
    private readonly bool _filterByPackageId;

    public LicenseFilteredUpdateSource(
        IUpdateSource source,
        DateTime supportExpiry,
        SemanticVersion currentVersion,
        bool filterByPackageId = true)
    {
        _source = source;
        // For example, an expiry in August 2025 with an installed version 25.x gives the ceiling
        // 25.3.2147483647.
        _maximumSupportedVersion = LicenseSupportVersion.CalculateMaximumSupportedVersion(supportExpiry, currentVersion);
        _filterByPackageId = filterByPackageId;
    }

    public async Task<VelopackAssetFeed> GetReleaseFeed(
        IVelopackLogger logger,
        string appId,
        string channel,
        Guid? stagingId = null,
        VelopackAsset? latestLocalRelease = null)
    {
        VelopackAssetFeed feed = await _source.GetReleaseFeed(
            logger,
            appId,
            channel,
            stagingId,
            latestLocalRelease);

        // The feed object from the wrapped source is changed in place and returned, with its
        // assets replaced by the filtered array.
        feed.Assets = feed.Assets
            .Where(asset => IsAllowed(asset, appId))
            .ToArray();
        return feed;
    }

    public Task DownloadReleaseEntry(
        IVelopackLogger logger,
        VelopackAsset releaseEntry,
        string localFile,
        Action<int> progress,
        CancellationToken cancelToken)
    {
        return _source.DownloadReleaseEntry(logger, releaseEntry, localFile, progress, cancelToken);
    }

    private bool IsAllowed(VelopackAsset release, string appId)
    {
        // When package-id filtering is on, a blank app id rejects every asset; otherwise the
        // package id must equal the app id, ignoring case.
        if (_filterByPackageId &&
            (string.IsNullOrWhiteSpace(appId) ||
             !string.Equals(release.PackageId, appId, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // The comparison is inclusive, so a release exactly at the ceiling is kept.
        return SemanticVersion.CompareByVersion(
            release.Version,
            _maximumSupportedVersion) <= 0;
    }
}
