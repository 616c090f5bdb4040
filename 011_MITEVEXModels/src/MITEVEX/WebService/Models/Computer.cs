namespace MITEVEX.WebService.Models;

/// <summary>
/// A computer registered to a user.
/// </summary>
public class Computer
{
    public string Email { get; set; }
}
