namespace MITEVEX.Engine.Network.Authentication;

/// <summary>
/// A public key registered on the billing account for signing API requests. No caller reads its fields.
/// </summary>
public class SWAPIPublicKey
{
}
