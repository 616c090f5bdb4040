namespace MITEVEX.WebService.Models;

/// <summary>
/// A billing account's running credit balance at the end of one day.
/// </summary>
public class RunningDailyTallyItem
{
    public int BillingAccountId { get; set; }
    public DateTime AsAtDate { get; set; }
    public decimal RunningTotal { get; set; }
}
