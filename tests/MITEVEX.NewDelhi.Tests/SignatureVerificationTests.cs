/*
 * Checks the host's SignatureVerificationService against requests signed by the client-side
 * EcdsaNewDelhiRequestSigner. NewCredential makes a fresh P-256 key pair, and RegisteredKeys
 * accepts only the public keys it is given. Received always signs the constant Body, then may
 * change headers and copies them into a DefaultHttpContext whose body can differ. The test feeds
 * the service a valid request, then a changed body, an unregistered key, an old timestamp and a
 * context with no headers.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.NewDelhi;
using MITEVEX.NewDelhi.Authentication;
using MITEVEX.WebService.Models;

namespace MITEVEX.NewDelhi.Tests;

/// <summary>
/// The host's signature check, as Release builds run it, against requests the engine's client side
/// signs.
/// </summary>
public class SignatureVerificationTests
{
    /// <summary>
    /// Every signature in this file is computed over this JSON, whatever body the context gets.
    /// </summary>
    private const string Body = "{\"SymbolSW\":\"BTCUSDT\"}";

    /// <summary>
    /// A key counts as registered only if it is among those passed in.
    /// </summary>
    private sealed class RegisteredKeys(params string[] keys) : IApiKeyCache
    {
        public Task<bool> VerifyPublicKeyAsync(string key) => Task.FromResult(keys.Contains(key));
        public Task Initialize() => Task.CompletedTask;
    }

    /// <summary>
    /// Exports the public key as base64 SubjectPublicKeyInfo and the private key as base64 EC
    /// private key; the ECDsa object is disposed after export.
    /// </summary>
    private static NewDelhiClientCredential NewCredential()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return new NewDelhiClientCredential
        {
            CredentialId = Guid.NewGuid(),
            PublicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
            PrivateKey = Convert.ToBase64String(key.ExportECPrivateKey()),
        };
    }

    /// <summary>
    /// The request as the host receives it: the client's signed headers and the body given.
    /// </summary>
    private static HttpContext Received(NewDelhiClientCredential credential, string body, Action<HttpRequestMessage>? change = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:5000/api/private/orders?batch=1");
        // Signs Body, not the body parameter, so passing a different body makes the signature no
        // longer match.
        new EcdsaNewDelhiRequestSigner(credential).SignHttpRequest(request, Body);
        // change runs after signing, so it alters headers without re-signing.
        change?.Invoke(request);
        var context = new DefaultHttpContext();
        // Method, path and query are set to match the signed URL so that only the body or headers
        // differ.
        context.Request.Method = "POST";
        context.Request.Path = "/api/private/orders";
        context.Request.QueryString = new QueryString("?batch=1");
        context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(body));
        foreach (var header in request.Headers)
        {
            context.Request.Headers[header.Key] = header.Value.ToArray();
        }
        return context;
    }

    [Fact]
    public async Task A_signed_request_passes_and_a_changed_unknown_stale_or_unsigned_one_is_refused()
    {
        var credential = NewCredential();
        var service = new SignatureVerificationService(new RegisteredKeys(credential.PublicKey));

        var signed = Received(credential, Body);
        Assert.True((await service.VerifySignature(signed)).Success);
        // The controller still reads the whole body.
        Assert.Equal(Body, await new StreamReader(signed.Request.Body).ReadToEndAsync());

        // A body changed after signing is refused with a message mentioning the signature.
        Assert.Contains("signature", (await service.VerifySignature(Received(credential, Body.Replace("BTC", "ETH")))).Message);
        var stranger = NewCredential();
        Assert.Contains("not registered", (await service.VerifySignature(Received(stranger, Body))).Message);
        var stale = Received(credential, Body, request =>
        {
            request.Headers.Remove(SWCryptographyService.TimestampHeader);
            // A timestamp six minutes old is refused even though the signature itself is valid.
            request.Headers.Add(SWCryptographyService.TimestampHeader, DateTimeOffset.UtcNow.AddMinutes(-6).ToUnixTimeMilliseconds().ToString());
        });
        Assert.Contains("timestamp", (await service.VerifySignature(stale)).Message);
        // A request with no signature headers at all fails.
        Assert.False((await service.VerifySignature(new DefaultHttpContext())).Success);
    }
}
