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
  Taper
}
