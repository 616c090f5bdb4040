/*
 * Holds the licence details that GetLicenseDetailsAsync reads from the server's answer, matching
 * JSON names regardless of case; a field the answer leaves out keeps the default set here.
 */
namespace LicenseSystem.NetAPI.Responses;

/// <summary>
/// The licence details the server returns for a product key.
/// </summary>
public sealed class LicenseDetailsResponse
{
    public DateTime ExpirationDate { get; set; }
    /// <summary>
    /// Null when the answer gives no support expiry.
    /// </summary>
    public DateTime? SupportExpirationDate { get; set; }
    public int NumberOfRegistrations { get; set; }
    public int MaxActivations { get; set; }
    public string LicenseType { get; set; } = string.Empty;
    public int OfflineValidityInDays { get; set; }
    public string LicenseIdentifier { get; set; } = string.Empty;
    /// <summary>
    /// Stays an empty list, not null, when the answer leaves this field out.
    /// </summary>
    public List<string> ActiveUsers { get; set; } = [];
    public List<string> Permissions { get; set; } = [];
}
