/*
 * Contract for checking a request's signature, returning a success flag and a message.
 */
using Microsoft.AspNetCore.Http;

namespace MITEVEX.NewDelhi.Authentication;

public interface ISignatureVerificationService
{
    Task<(bool Success, string Message)> VerifySignature(HttpContext context);
}
