namespace MITEVEX.WebService.Models;

/// <summary>
/// A crypto payment that has been requested but not completed.
/// </summary>
public class OutstandingTransaction
{
    public string AlfaCoinsTransactionId { get; set; }
    public int BillingAccountId { get; set; }
    public PaymentStatus PaymentStatus { get; set; }
}
