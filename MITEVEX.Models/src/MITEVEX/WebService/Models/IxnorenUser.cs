namespace MITEVEX.WebService.Models;

/// <summary>
/// The signed-in user of the sign-in web service.
/// </summary>
public class IxnorenUser
{
    public string Email { get; set; }
    public int IxnorenToken { get; set; }
    public string Name { get; set; }
    public List<Permission> Permissions { get; set; } = new();
    /// <summary>
    /// Null while the login came from a device the account does not know yet.
    /// </summary>
    public int? SessionId { get; set; }
    public int SingedInDeviceId { get; set; }
}
