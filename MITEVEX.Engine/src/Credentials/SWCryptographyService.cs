using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using MITEVEX.Engine.Services;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace MITEVEX.Engine.Credentials;

/// <summary>
/// The user's API signing keys: makes a key pair, registers its public half with the web service
/// and keeps both halves in the engine settings, and signs requests with the private half.
/// </summary>
public static class SWCryptographyService
{
    public const string TimestampHeader = "X-SW-Timestamp";
    public const string SignatureHeader = "X-SW-Signature";
    public const string PublicKeyHeader = "X-SW-PublicKey";

    /// <summary>
    /// A P-256 pair as base64 SubjectPublicKeyInfo and PKCS#8. Item1 is the public key and Item2
    /// the private key; the public key is registered before the pair is returned.
    /// </summary>
    public static async Task<(string, string)> GenerateECDSAKeyPair(SW_WebService webService, IEngineSettingsService engineSettingsService)
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
        var privateKey = Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey());
        if (!await webService.AddUserAPIPublicKey(publicKey, ApiKeyEncryptionAlgorithm.ECDSA))
        {
            throw new InvalidOperationException("The web service did not accept the public key.");
        }
        return (publicKey, privateKey);
    }

    /// <summary>
    /// An ML-DSA pair of the given level as base64 SubjectPublicKeyInfo and PKCS#8, registered like
    /// the ECDSA pair. Item1 is the public key and Item2 the private key.
    /// </summary>
    public static async Task<(string, string)> GenerateMLDSAKeyPair(SW_WebService webService, IEngineSettingsService engineSettingsService, MLDsaSecurityLevel level)
    {
        var generator = new MLDsaKeyPairGenerator();
        generator.Init(new MLDsaKeyGenerationParameters(new SecureRandom(), level switch
        {
            MLDsaSecurityLevel.MLDsa44 => MLDsaParameters.ml_dsa_44,
            MLDsaSecurityLevel.MLDsa65 => MLDsaParameters.ml_dsa_65,
            _ => MLDsaParameters.ml_dsa_87
        }));
        var pair = generator.GenerateKeyPair();
        var publicKey = Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetEncoded());
        var privateKey = Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(pair.Private).GetEncoded());
        if (!await webService.AddUserAPIPublicKey(publicKey, ApiKeyEncryptionAlgorithm.MLDSA))
        {
            throw new InvalidOperationException("The web service did not accept the public key.");
        }
        return (publicKey, privateKey);
    }

    /// <summary>
    /// Signs the time, method, path and query and body with the private key in the engine settings,
    /// and adds the time, signature and public key as headers.
    /// </summary>
    public static void SignECDSARequest(HttpRequestMessage request, string body, IEngineSettingsService engineSettingsService)
    {
        var settings = engineSettingsService.GetEngineSettingsClone();
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(settings.IxnorenServerPrivateKeyBase64), out _);
        AddHeaders(request, SignedHeaders(ecdsa, request.Method.Method, request.RequestUri!.PathAndQuery, body, settings.IxnorenServerPublicKeyBase64));
    }

    /// <summary>
    /// Signs a request to a NewDelhi server the same way, with a client credential's keys (base64
    /// SubjectPublicKeyInfo and SEC1 EC private key).
    /// </summary>
    public static void SignECDSARequest(this HttpRequestMessage request, string body, string publicKey, string privateKey)
    {
        using var ecdsa = ImportECPrivateKey(privateKey);
        AddHeaders(request, SignedHeaders(ecdsa, request.Method.Method, request.RequestUri!.PathAndQuery, body, publicKey));
    }

    /// <summary>
    /// The headers that sign a WebSocket upgrade: a GET of the url's path and query with no body.
    /// </summary>
    public static Dictionary<string, string> GetWebSocketECDSAHeaderItems(this string url, string publicKey, string privateKey)
    {
        using var ecdsa = ImportECPrivateKey(privateKey);
        return SignedHeaders(ecdsa, HttpMethod.Get.Method, new Uri(url).PathAndQuery, "", publicKey);
    }

    private static ECDsa ImportECPrivateKey(string privateKey)
    {
        var ecdsa = ECDsa.Create();
        ecdsa.ImportECPrivateKey(Convert.FromBase64String(privateKey), out _);
        return ecdsa;
    }

    private static Dictionary<string, string> SignedHeaders(ECDsa ecdsa, string method, string pathAndQuery, string body, string publicKey)
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        var payload = $"{timestamp}{method}{pathAndQuery}{body}";
        var signature = ecdsa.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256);
        return new Dictionary<string, string>
        {
            [TimestampHeader] = timestamp,
            [SignatureHeader] = Convert.ToBase64String(signature),
            [PublicKeyHeader] = publicKey
        };
    }

    private static void AddHeaders(HttpRequestMessage request, Dictionary<string, string> headers)
    {
        foreach (var (name, value) in headers)
        {
            request.Headers.Add(name, value);
        }
    }
}
