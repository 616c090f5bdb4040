namespace MITEVEX.WebService.Models;

/// <summary>
/// The web service's answer to a sign-in: on success the user and the computer signed in from,
/// otherwise a message saying why not.
/// </summary>
public class LoginResponse
{
    public bool Success { get; set; }
    public string? ResponseMessage { get; set; }
    public string? AccessToken { get; set; }
    public IxnorenUser? User { get; set; }
    public Computer? Computer { get; set; }
}
