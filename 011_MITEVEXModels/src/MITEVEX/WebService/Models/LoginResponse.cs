namespace MITEVEX.WebService.Models;

/// <summary>
/// The sign-in service's answer to a login: the user with its bearer token and the computer the
/// login came from. Success false carries the reason in ResponseMessage.
/// </summary>
public class LoginResponse
{
    public bool Success { get; set; }
    public string? ResponseMessage { get; set; }
    public string? AccessToken { get; set; }
    public IxnorenUser? User { get; set; }
    public Computer? Computer { get; set; }
}
