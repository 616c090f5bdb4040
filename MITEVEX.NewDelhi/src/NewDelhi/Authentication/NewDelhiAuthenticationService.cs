/*
 * Authenticates this machine to the web service with an RSA client credential kept in the private
 * key store, and registers that credential with a setup code when needed. Setup and SignIn both go
 * through AuthenticateAsync. It loads or creates the key and posts a signed client assertion for a
 * token. On a 401 with a setup code present, it registers the public key and asks again. SignIn
 * then hands the token and a renewal callback to the web service and opens a session.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using MITEVEX.Core.Utilities.Credentials;
using MITEVEX.Engine.Services;
using MITEVEX.Engine.Settings;
using MITEVEX.WebService.Models;

namespace MITEVEX.NewDelhi.Authentication;

public sealed class NewDelhiAuthenticationService
{
    /// <summary>
    /// Name under which the key store saves and loads the credential; every load and create in this
    /// class uses it.
    /// </summary>
    internal const string CredentialName = "NewDelhiCredential.json";

    private readonly IPrivateKeyStore keys;
    private readonly HttpClient client;
    private readonly SW_WebService webService;

    public NewDelhiAuthenticationService(IPrivateKeyStore keys, HttpClient client, SW_WebService webService)
    {
        this.keys = keys;
        this.client = client;
        this.webService = webService;
    }

    /// <summary>
    /// Returns only the assigned NewDelhi id; no session is opened and the web service token is
    /// left untouched.
    /// </summary>
    public async Task<int> Setup(string? setupCode, string computerName, Device device)
    {
        var result = await AuthenticateAsync(setupCode, computerName, device);
        return result.Token.NewDelhiId;
    }

    public async Task<LoginResponse> SignIn(string? setupCode, string computerName,
                                            Device device, string version,
                                            string? ipAddress, string? location)
    {
        var result = await AuthenticateAsync(setupCode, computerName, device);
        var key = result.CredentialKey;
        var token = result.Token;

        EngineStatics.NodeId = token.NewDelhiId;
        // The callback captures the key, so each renewal signs a fresh assertion instead of
        // reusing the first token.
        webService.SetTokenRenewal(async () => (await GetToken(key)).AccessToken);
        webService.SetAccessToken(token.AccessToken);
        var response = await webService.CreateNewDelhiSession(version, ipAddress, location, device);

        // A session missing its user or computer counts as failure; the token is cleared so the
        // web service is not left holding credentials for a session that was not created.
        if (response is null || !response.Success || response.User is null || response.Computer is null)
        {
            webService.ClearToken();
            throw new InvalidOperationException(response?.ResponseMessage ?? "Could not create the NewDelhi login session.");
        }

        return response;
    }

    private async Task<(NewDelhiPrivateKey CredentialKey, NewDelhiTokenResponse Token)> AuthenticateAsync(
        string? setupCode, string computerName, Device device)
    {
        var key = await LoadOrCreateCredentialAsync(setupCode);

        using var firstAttempt = await RequestToken(key);
        // Registration is tried only for a 401 with a setup code; any other failure, or a 401
        // without a code, falls to ReadToken, which throws.
        if (firstAttempt.StatusCode == HttpStatusCode.Unauthorized && !string.IsNullOrWhiteSpace(setupCode))
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/newdelhi/register")
            {
                Content = JsonContent.Create(new NewDelhiRegistrationRequest(key.CredentialId, key.PublicKey(), computerName, device))
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Setup", setupCode);

            using var registration = await client.SendAsync(request);
            if (!registration.IsSuccessStatusCode)
            {
                throw new InvalidOperationException("NewDelhi registration failed. Check the setup code and device registration.");
            }

            // A second token request follows registration, because the first response was a
            // rejection.
            return (key, await GetToken(key));
        }

        return (key, await ReadToken(firstAttempt));
    }

    internal async Task<NewDelhiPrivateKey> LoadOrCreateCredentialAsync(string? setupCode)
    {
        var key = await keys.LoadAsync<NewDelhiPrivateKey>(CredentialName);
        Guid? setupCredentialId = null;
        if (!string.IsNullOrWhiteSpace(setupCode))
        {
            // Splits at the first dot only, so a code of the form GUID.se.cret yields the GUID and
            // se.cret.
            var parts = setupCode.Split('.', 2);
            if (parts is not [var idText, var secret] || !Guid.TryParseExact(idText, "D", out var id) || id == Guid.Empty || string.IsNullOrWhiteSpace(secret))
            {
                throw new InvalidOperationException("Invalid NewDelhi setup code. Expected a credential ID and secret.");
            }

            setupCredentialId = id;
        }

        if (key is null)
        {
            if (setupCredentialId is null)
            {
                throw new InvalidOperationException("Provide the setup code for first registration.");
            }

            // A new 3072-bit key is generated only when nothing is saved and a setup code supplied
            // the credential id.
            using var rsa = RSA.Create(3072);
            key = await keys.CreateIfAbsentAsync(CredentialName, new NewDelhiPrivateKey(setupCredentialId.Value,
                                                                                          rsa.ExportPkcs8PrivateKeyPem()));
        }

        // Applies to loaded keys too, but only when a code is given; sign-ins without a code use
        // whatever key is saved.
        if (setupCredentialId != null && key.CredentialId != setupCredentialId)
        {
            throw new InvalidOperationException("The setup code does not match the saved NewDelhi credential. The saved key has been retained; use the matching setup code or the intended server's settings directory.");
        }

        using (var rsa = key.OpenKey())
        {
        }

        return key;
    }

    private async Task<HttpResponseMessage> RequestToken(NewDelhiPrivateKey key)
    {
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials",
            ["client_id"] = key.CredentialId.ToString("D"),
            ["client_assertion_type"] = "urn:ietf:params:oauth:client-assertion-type:jwt-bearer",
            ["client_assertion"] = key.CreateAssertion()
        });

        return await client.PostAsync("/newdelhi/token", content);
    }

    private async Task<NewDelhiTokenResponse> GetToken(NewDelhiPrivateKey key)
    {
        using var response = await RequestToken(key);
        return await ReadToken(response);
    }

    private static async Task<NewDelhiTokenResponse> ReadToken(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"NewDelhi authentication failed ({(int)response.StatusCode}).", null, response.StatusCode);
        }

        var token = await response.Content.ReadFromJsonAsync<NewDelhiTokenResponse>();
        // Besides HTTP success, the body must carry a non-blank Bearer access token and a positive
        // id, so a zero id from the server is rejected.
        if (token is null || string.IsNullOrWhiteSpace(token.AccessToken) || token.TokenType != "Bearer" || token.NewDelhiId <= 0)
        {
            throw new InvalidDataException("WebService returned an invalid token response.");
        }

        return token;
    }
}
