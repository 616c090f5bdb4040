namespace MITEVEX.WebService.Models;

/// <summary>
/// Credits added to a billing account, and the payment that bought them.
/// </summary>
public class BillingDeposit
{
    public Guid Guid { get; set; }
    public int BillingAccountId { get; set; }
    public DateTime DepositsTime { get; set; }
    public string? Description { get; set; }
    public string TransactionIdOrBankAccountNum { get; set; }
    public decimal CreditsAdded { get; set; }
    public decimal? PaymentAmount { get; set; }
    public string PaymentCurrency { get; set; }
    public string? LoadedBy { get; set; }
}
