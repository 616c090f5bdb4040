/*
 * Reports an update check: an allowed update exists when its version is non-blank, and a published
 * version that differs ordinally from it, even when none is allowed, counts as unsupported.
 */
namespace TEMImage.Features.Startup.Domain.Interfaces;

public sealed record StartupUpdateStatus(
    string? LatestAllowedVersion,
    string? LatestPublishedVersion,
    bool IsSuccessful = true)
{
    public bool HasAllowedUpdate => !string.IsNullOrWhiteSpace(LatestAllowedVersion);

    public bool HasUnsupportedUpdate =>
        !string.IsNullOrWhiteSpace(LatestPublishedVersion)
        && !string.Equals(
            LatestPublishedVersion,
            LatestAllowedVersion,
            StringComparison.Ordinal);
}
