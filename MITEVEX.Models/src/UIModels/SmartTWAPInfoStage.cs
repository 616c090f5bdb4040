namespace MITEVEX.Models.UIModels;

/// <summary>
/// Members take implicit values from zero, so reordering changes any stored numbers.
/// </summary>
public enum SmartTWAPInfoStage
{
  Live,
  Example,
  Deviation,
  TimeOnBook,
  Taper,

  // Names other parts of the program give these values, and values only they use.
  IntroSmartTWAP = 5,
  RecommendedBestPracticesForSmartTWAP = 6
}
