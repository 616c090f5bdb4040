/*
 * Holds one update's version, which defaults to empty, its release notes and an untyped source
 * object.
 */
namespace TEMImage.Features.Updater.Domain.Entities
{
  public class UpdateAppInfo
  {
    public string Version { get; init; } = string.Empty;

    public string ReleaseNotes { get; init; }

    public object Source { get; init; }
  }
}
