/*
 * Builds the release history shown to the user, newest version first. The published releases are
 * reduced to one entry per version, the installed version is added if the feed lacks it, and each
 * entry is marked as installed, as the newest license-covered release, and as covered or not.
 */
using TEMImage.Features.Updater.Domain.Entities;

using Velopack;

namespace TEMImage.Features.Updater.Infrastructure;

internal static class ReleaseHistoryBuilder
{
    public static IReadOnlyList<ReleaseNoteInfo> Build(
        SemanticVersion currentVersion,
        IEnumerable<ReleaseHistoryCandidate> publishedReleases,
        bool currentVersionIsLicenseCovered = true)
    {
        // With two entries for 1.2.0, one with notes and one without, the one with notes is kept,
        // because true sorts first; among equals the first one listed wins.
        List<ReleaseHistoryCandidate> releases = publishedReleases
            .GroupBy(release => release.Version)
            .Select(group => group
                .OrderByDescending(release => !string.IsNullOrWhiteSpace(release.ReleaseNotes))
                .First())
            .ToList();
        if (releases.All(release => release.Version.CompareTo(currentVersion) != 0))
        {
            // Keep the installed release visible if the feed doesn't list it.
            releases.Add(new ReleaseHistoryCandidate(
                currentVersion,
                null,
                currentVersionIsLicenseCovered));
        }

        // This is null when no release is covered, and then no entry is marked as the latest
        // allowed release.
        ReleaseHistoryCandidate? latestAllowedRelease = releases
            .Where(release => release.IsLicenseCovered)
            .OrderByDescending(release => release.Version)
            .FirstOrDefault();

        return releases
            .OrderByDescending(release => release.Version)
            .Select(release => new ReleaseNoteInfo(
                release.Version.ToString(),
                release.ReleaseNotes,
                release.Version.CompareTo(currentVersion) == 0,
                latestAllowedRelease is not null &&
                    release.Version.CompareTo(latestAllowedRelease.Version) == 0,
                    release.IsLicenseCovered))
            .ToArray();
    }
}

internal sealed record ReleaseHistoryCandidate(
    SemanticVersion Version,
    string? ReleaseNotes,
    bool IsLicenseCovered);
