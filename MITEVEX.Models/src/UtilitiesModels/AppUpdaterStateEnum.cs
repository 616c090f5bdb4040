namespace MITEVEX.Models.UtilitiesModels;

public enum AppUpdaterStateEnum
{
  /// <summary>
  /// None is zero, so a default-initialized state reads as None.
  /// </summary>
  None,
  CheckingForUpdate,
  Downloading,
  ApplyinUpdate,

  // Names the updaters and their view models give the same states.
  Idle = None,
  UnDefined = None,
  Checking = CheckingForUpdate,
  CheckingForUpdates = CheckingForUpdate,
  Applying = ApplyinUpdate,
  Updated = ApplyinUpdate
}
