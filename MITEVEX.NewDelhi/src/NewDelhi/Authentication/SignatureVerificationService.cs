/*
 * Passes request signature checks to SignatureVerificationHelpers, along with the injected API key
 * cache and a fixed 300-second timestamp tolerance. It returns the helper's success flag and
 * message unchanged.
 */
using Microsoft.AspNetCore.Http;
using MITEVEX.WebService.Models;

namespace MITEVEX.NewDelhi.Authentication;

public class SignatureVerificationService : ISignatureVerificationService
{
    private readonly IApiKeyCache _keyCache;

    private const int TIMESTAMP_TOLERANCE_SECONDS = 300; // 5 minutes

    public SignatureVerificationService(IApiKeyCache keyCache)
    {
        _keyCache = keyCache;
    }

    // Generic method for verifying signatures
    public async Task<(bool Success, string Message)> VerifySignature(HttpContext context)
    {
        return await SignatureVerificationHelpers.VerifySignature(
            _keyCache,
            context,
            TIMESTAMP_TOLERANCE_SECONDS);
    }
}
