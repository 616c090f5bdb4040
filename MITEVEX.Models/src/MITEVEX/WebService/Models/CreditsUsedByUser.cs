namespace MITEVEX.WebService.Models;

/// <summary>
/// Credits used by one user on one day.
/// </summary>
public class CreditsUsedByUser
{
    public DateTime AsAtDate { get; set; }
    public string Email { get; set; }
    public long CreditsUsed { get; set; }
}
