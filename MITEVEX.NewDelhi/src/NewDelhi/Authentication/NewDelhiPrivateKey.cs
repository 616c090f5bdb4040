/*
 * Turns a saved credential, a GUID plus a PEM RSA private key, into either a public key JSON
 * object or a signed 60-second JWT assertion. Both go through OpenKey, which loads and checks the
 * key afresh on each call and returns an RSA instance that the caller disposes.
 */
using MITEVEX.WebService.Models;

using System.Text.Json;
using System.Security.Cryptography;

using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace MITEVEX.NewDelhi.Authentication;

public sealed record NewDelhiPrivateKey(Guid CredentialId, string PrivateKeyPem)
{
    public string PublicKey()
    {
        using var rsa = OpenKey();
        var parameters = rsa.ExportParameters(false);

        // Modulus and exponent are base64url-encoded, as in a JSON Web Key.
        return JsonSerializer.Serialize(new
        {
            kty = "RSA",
            n = Base64UrlEncoder.Encode(parameters.Modulus!),
            e = Base64UrlEncoder.Encode(parameters.Exponent!)
        });
    }

    public string CreateAssertion()
    {
        using var rsa = OpenKey();
        var now = DateTime.UtcNow;

        // With caching off, no signature provider stays tied to the RSA instance that is disposed
        // when this method returns.
        var key = new RsaSecurityKey(rsa)
        {
            KeyId = CredentialId.ToString("D"),
            CryptoProviderFactory = new CryptoProviderFactory { CacheSignatureProviders = false }
        };

        var token = new JwtSecurityToken(
            issuer: CredentialId.ToString("D"),
            audience: NewDelhiAuthenticationProtocol.TokenAudience,
            claims:
            [
                new Claim(JwtRegisteredClaimNames.Sub, CredentialId.ToString("D")),
                new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString("D")),
                new Claim(
                    JwtRegisteredClaimNames.Iat,
                    new DateTimeOffset(now).ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ClaimValueTypes.Integer64)
            ],
            notBefore: now,
            expires: now.AddSeconds(60),
            signingCredentials: new SigningCredentials(key, SecurityAlgorithms.RsaSha256));

        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    internal RSA OpenKey()
    {
        var rsa = RSA.Create();

        try
        {
            rsa.ImportFromPem(PrivateKeyPem);

            // An empty GUID, or any key size other than 3072 bits, fails; the catch below disposes
            // the RSA and rethrows.
            if (CredentialId == Guid.Empty || rsa.KeySize != 3072)
            {
                throw new InvalidDataException("Invalid saved NewDelhi credential.");
            }

            // This throws when the PEM holds only a public key, since private parameters cannot be
            // exported.
            _ = rsa.ExportParameters(true);
            return rsa;
        }
        catch
        {
            rsa.Dispose();
            throw;
        }
    }
}
