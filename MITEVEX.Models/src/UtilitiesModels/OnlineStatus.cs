namespace MITEVEX.Models.UtilitiesModels;

public enum OnlineStatus
{
  /// <summary>
  /// Loading is zero, so a default status reads as Loading, not Online.
  /// </summary>
  Loading,

  Online,
  Unstable,
  Offline,

  // Names other parts give the same states.
  Healthy = Online,
  Degraded = Unstable,
  UnStable = Unstable,
  OnlineUnstable = Unstable,
  VolatileAPIConnection = Unstable,
  LostIntermittently = Unstable,
  LostCompletely = Offline,
  Undefined = Loading
}
