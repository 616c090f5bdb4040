namespace MITEVEX.Engine.Network.Authentication;

/// <summary>
/// A certificate the user issues for one API server. No caller reads its fields.
/// </summary>
public class SWAPICertificate
{
}
