using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Network.Authentication;

/// <summary>
/// A public key the user registers for signing API requests.
/// </summary>
public class AddPublicKeyRequest
{
    public string PublicKey { get; set; }
    public ApiKeyEncryptionAlgorithm EncryptionAlgorithm { get; set; }
}
