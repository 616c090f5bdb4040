/*
 * Amounts are nullable decimals, so an amount the status report leaves out reads as null, not
 * zero.
 */
namespace MITEVEX.WebService.Models;

/// <summary>
/// The state of one crypto payment and its deposit transactions.
/// </summary>
public class PaymentStatusResult
{
    public string Type { get; set; }
    public string Currency { get; set; }
    public decimal? Amount { get; set; }
    public PaymentStatus PaymentStatus { get; set; }
    public DateTime? DateTime_UTC { get; set; }
    public decimal? CoinRequestedAmount { get; set; }
    public decimal? CoinReceivedAmount { get; set; }
    public int RequiredConfirmations { get; set; }
    /// <summary>
    /// Each entry's TransactionConfirmations may be null, so it can't always be compared with
    /// RequiredConfirmations.
    /// </summary>
    public Dictionary<string, PaymentTransaction>? TxIDs { get; set; }
    public string? Address { get; set; }
    public string? Url { get; set; }
}
