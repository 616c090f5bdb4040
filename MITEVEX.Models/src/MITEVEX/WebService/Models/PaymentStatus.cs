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
  Expired,

  // Names other parts of the program give these values, and values only they use.
  Paid = Confirmed,
  Completed = Confirmed,
  NotConfirmed = Noticed,
  confirming = Noticed,
  paid = Confirmed,
  PaymentIncomplete = PartiallyPaid,
  PaymentExpired = Expired
}
