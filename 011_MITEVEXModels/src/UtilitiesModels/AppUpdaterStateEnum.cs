namespace MITEVEX.Models.UtilitiesModels;

public enum AppUpdaterStateEnum
{
  /// <summary>
  /// None is zero, so a default-initialized state reads as None.
  /// </summary>
  None,
  CheckingForUpdate,
  Downloading,
  ApplyinUpdate
}
