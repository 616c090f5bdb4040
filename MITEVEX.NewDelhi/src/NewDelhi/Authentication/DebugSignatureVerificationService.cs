/*
 * Meets the signature check contract without checking anything: VerifySignature returns success
 * with an empty message for every request. It takes the same constructor argument as the real
 * service.
 */
using Microsoft.AspNetCore.Http;
using MITEVEX.WebService.Models;

namespace MITEVEX.NewDelhi.Authentication;

public class DebugSignatureVerificationService : ISignatureVerificationService
{
    private readonly IApiKeyCache _keyCache;

    private const int TIMESTAMP_TOLERANCE_SECONDS = 300; // 5 minutes

    public DebugSignatureVerificationService(IApiKeyCache keyCache)
    {
        _keyCache = keyCache;
    }

    // Generic method for verifying signatures
    public async Task<(bool Success, string Message)> VerifySignature(HttpContext context)
    {
        return await Task.FromResult((true, ""));
    }
}
