namespace MITEVEX.WebService.Models;

/// <summary>
/// The user's affiliate code, who referred them, and whom they referred.
/// </summary>
public class UserAffiliates
{
    public string? AffiliateCode { get; set; }
    public string? ReferredBy { get; set; }
    public List<string> AffiliatedUsers { get; set; } = new();
}
