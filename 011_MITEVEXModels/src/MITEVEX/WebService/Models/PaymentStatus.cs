namespace MITEVEX.WebService.Models;

public enum PaymentStatus
{
  /// <summary>
  /// Unknown is zero, so a default-initialized status reads as Unknown.
  /// </summary>
  Unknown,
  WaitingForPayment,
  Noticed,
  PartiallyPaid,
  Confirmed,
  Expired
}
