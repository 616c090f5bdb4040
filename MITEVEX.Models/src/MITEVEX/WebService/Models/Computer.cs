namespace MITEVEX.WebService.Models;

/// <summary>
/// A computer registered to a user.
/// </summary>
public class Computer
{
    public string Email { get; set; }
    public int ComputerId { get; set; }
    public string Name { get; set; }
    public bool IsAuthorized { get; set; }
    public bool IsBlocked { get; set; }

    /// <summary>
    /// Marks this copy authorised once the sign-in service has confirmed it.
    /// </summary>
    public void Authorize() => IsAuthorized = true;
}
