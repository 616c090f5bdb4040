namespace MITEVEX.WebService.Models;

/// <summary>
/// One deposit transaction of a payment.
/// </summary>
public class PaymentTransaction
{
    public int? TransactionConfirmations { get; set; }
}
