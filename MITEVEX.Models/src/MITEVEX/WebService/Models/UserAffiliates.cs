namespace MITEVEX.WebService.Models;

/// <summary>
/// The user's affiliate code, who referred them, and whom they referred.
/// </summary>
public class UserAffiliates
{
    public string? AffiliateCode { get; set; }
    public string? ReferredBy { get; set; }
    public List<AffiliatedUser> AffiliatedUsers { get; set; } = new();
}

/// <summary>
/// A user the account referred, with the credits that referral earned.
/// </summary>
public class AffiliatedUser
{
    public decimal TotalCreditsEarned { get; set; }
}
