using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.Billing.PaymentViewModels;

/// <summary>
/// One payment as the payment dialog fills it in, stage by stage: coin, amount, then the
/// provider's transaction id and status.
/// </summary>
public class Payment(string? paymentCoin, decimal? paymentAmount, decimal? amountDue, string? alfaCoinsTransactionId, PaymentStatusResult? paymentStatusResult)
{
    public string? PaymentCoin { get; set; } = paymentCoin;
    public decimal? PaymentAmount { get; set; } = paymentAmount;
    public decimal? AmountDue { get; set; } = amountDue;
    public string? AlfaCoinsTransactionId { get; set; } = alfaCoinsTransactionId;
    public PaymentStatusResult? PaymentStatusResult { get; set; } = paymentStatusResult;
}

/// <summary>
/// A coin the user can pay with.
/// </summary>
public record PaymentCoin(string Currency, string Name);
