namespace MITEVEX.WebService.Models;

/// <summary>
/// A new one-time payment address; Id identifies the payment.
/// </summary>
public class PaymentRequestResult
{
    public string Id { get; set; }
}
