namespace MITEVEX.WebService.Models;

public enum ErrorSeverity
{
  /// <summary>
  /// Values rise from Low to High, so numeric comparison orders severity.
  /// </summary>
  Low,
  Medium,
  High,
}
