namespace TEMImage.Features.Updater.Infrastructure;

using Velopack;
using Velopack.Logging;
using Velopack.Sources;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

/// <summary>
/// Custom WebSource that filters releases based on support expiry date.
/// </summary>
public class FilteredWebSource : SimpleWebSource
{
    private readonly SemanticVersion _licenseMaxVersion;
    private readonly bool _filterByPackageId;

    /// <summary>
    /// Creates a new instance of the FilteredWebSource with a support expiry date.
    /// </summary>
    /// <param name="baseUrl">Url of the hosted http updates directory.</param>
    /// <param name="supportExpiry">The expiry date for the support license.</param>
    /// <param name="currentVersion">The current installed version (optional).</param>
    /// <param name="downloader">The IFileDownloader instance to use for downloading files.</param>
    /// <param name="timeout">The network operation timeout.</param>
    /// <param name="filterByPackageId">Whether to require the release package id to match the app id.</param>
    public FilteredWebSource(string baseUrl, DateTime supportExpiry, SemanticVersion? currentVersion = null, IFileDownloader? downloader = null, double timeout = 30, bool filterByPackageId = true)
     : base(baseUrl, downloader, timeout)
    {
        _licenseMaxVersion = CalculateVersionFromDate(supportExpiry, currentVersion);
        _filterByPackageId = filterByPackageId;
    }

    /// <summary>
    /// Creates a new instance of the FilteredWebSource with a support expiry date.
    /// </summary>
    /// <param name="baseUri">Url of the hosted http updates directory.</param>
    /// <param name="supportExpiry">The expiry date for the support license.</param>
    /// <param name="currentVersion">The current installed version (optional).</param>
    /// <param name="downloader">The IFileDownloader instance to use for downloading files.</param>
    /// <param name="timeout">The network operation timeout.</param>
    /// <param name="filterByPackageId">Whether to require the release package id to match the app id.</param>
    public FilteredWebSource(Uri baseUri, DateTime supportExpiry, SemanticVersion? currentVersion = null, IFileDownloader? downloader = null, double timeout = 30, bool filterByPackageId = true)
     : base(baseUri, downloader, timeout)
    {
        _licenseMaxVersion = CalculateVersionFromDate(supportExpiry, currentVersion);
        _filterByPackageId = filterByPackageId;
    }

    /// <summary>
    /// Only the expiry date and the installed version's major decide the limit.
    /// </summary>
    internal SemanticVersion CalculateVersionFromDate(DateTime date, SemanticVersion? currentVersion)
    {
        return LicenseSupportVersion.CalculateMaximumSupportedVersion(date, currentVersion);
    }

    /// <summary>
    /// Filters after the base feed is fetched, so the base source still reads the whole feed and
    /// only the returned asset list is trimmed.
    /// </summary>
    public override async Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string appId, string channel, Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
    {
        var updateFile = await base.GetReleaseFeed(logger, appId, channel, stagingId, latestLocalRelease);

        updateFile.Assets = updateFile.Assets.Where(release =>
        {
            // With package id filtering on, a blank app id rejects every release, giving an empty
            // asset list.
            if (_filterByPackageId && (string.IsNullOrWhiteSpace(appId) || !string.Equals(release.PackageId, appId, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            // Releases compare by version against the licence ceiling, and any release at or below
            // it is kept.
            return SemanticVersion.CompareByVersion(release.Version, _licenseMaxVersion) <= 0;
        }).ToArray();
        return updateFile;
    }
}
