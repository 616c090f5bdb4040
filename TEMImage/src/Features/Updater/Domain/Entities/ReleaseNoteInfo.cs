namespace TEMImage.Features.Updater.Domain.Entities;

/// <summary>
/// Release note information for display (platform-independent)
/// </summary>
public sealed record ReleaseNoteInfo(string Version, string ReleaseNotes, bool IsCurrentVersion, bool IsLatestAllowedUpdate, bool IsLicenseCovered)
{
  /// <summary>
  /// Has release notes
  /// </summary>
  public bool HasReleaseNotes => !string.IsNullOrWhiteSpace(ReleaseNotes);
}
