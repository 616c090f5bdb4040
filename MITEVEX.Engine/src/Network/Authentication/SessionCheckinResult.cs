namespace MITEVEX.Engine.Network.Authentication;

/// <summary>
/// The sign-in service's answer to a session check-in: whether the user's billing account is
/// blocked.
/// </summary>
public class SessionCheckinResult
{
    public bool IsBillingAccountBlocked { get; set; }
}
