namespace MITEVEX.Models.UtilitiesModels;

public enum OnlineStatus
{
  /// <summary>
  /// Loading is zero, so a default status reads as Loading, not Online.
  /// </summary>
  Loading,

  Online,
  Unstable,
  Offline
}
