namespace MITEVEX.WebService.Models;

/// <summary>
/// Credits used on one exchange on one day.
/// </summary>
public class CreditsUsedByExchange
{
    public DateTime AsAtDate { get; set; }
    public ExchangeName Exchange { get; set; }
    public double CreditsUsed { get; set; }
}
