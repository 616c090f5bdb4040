/*
 * Result of an update check: a success flag that defaults to true, the allowed and published
 * updates, and a release history that defaults to empty.
 */
namespace TEMImage.Features.Updater.Domain.Entities
{
  public sealed class UpdateCheckResult
  {
    public bool IsSuccessful { get; init; } = true;

    public UpdateAppInfo LatestAllowedUpdate { get; init; }

    public UpdateAppInfo LatestPublishedUpdate { get; init; }

    public IReadOnlyList<ReleaseNoteInfo> ReleaseHistory { get; init; } = Array.Empty<ReleaseNoteInfo>();
  }
}
