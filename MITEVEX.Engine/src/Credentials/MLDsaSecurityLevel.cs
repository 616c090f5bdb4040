using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace MITEVEX.WebService.Models
{
    /// <summary>
    /// Ordered from the lowest to the highest strength level.
    /// </summary>
    public enum MLDsaSecurityLevel
    {
        MLDsa44, // NIST Level 2 (AES-128 equivalent)
        MLDsa65, // NIST Level 3 (AES-192 equivalent)
        MLDsa87 // NIST Level 5 (AES-256 equivalent)
    }
}
