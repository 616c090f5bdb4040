namespace MITEVEX.WebService.Models;

public enum ErrorSeverity
{
  /// <summary>
  /// Values rise from Low to High, so numeric comparison orders severity.
  /// </summary>
  Low,
  Medium,
  High,

  // Names other parts of the program give these values, and values only they use.
  Info = Low
}
