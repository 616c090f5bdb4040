/*
 * Checks, for each venue in Venues, that validating an API key through the key file sends a
 * request carrying that venue's credentials where the venue expects them. The test starts a local
 * HTTP listener, points the shared engine settings' exchange REST base address at it, validates a
 * key built by KeyFor and inspects the first request recorded. The listener answers every request
 * with 401, so validation must report the key invalid. The literal key, secret and passphrase in
 * KeyFor must stay in step with the strings AssertSigned expects.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.Tests;

/// <summary>
/// Each venue's key check, as the key file's validation runs it through SubWay, with the engine's
/// exchange base address pointed at a local listener that records the request and refuses it.
/// </summary>
[Collection(SubWayCollection.Name)]
public class VenueSigningTests
{
    private readonly SubWayFixture _fixture;

    public VenueSigningTests(SubWayFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Header names are stored lowercased when the request is recorded, so this lookup lowercases
    /// the name too; a missing header yields "" rather than null, so the asserts fail with a value
    /// to show.
    /// </summary>
    private sealed record Captured(string Method, string PathAndQuery, Dictionary<string, string> Headers, string Body)
    {
        public string Header(string name) => Headers.GetValueOrDefault(name.ToLowerInvariant()) ?? "";
    }

    /// <summary>
    /// Made once when the class is first used and shared by every theory case; Coinbase's secret
    /// must be a PEM-encoded P-256 private key, not free text.
    /// </summary>
    private static readonly string CoinbasePem = ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportECPrivateKeyPem();

    /// <summary>
    /// Each row runs the theory once. Deribit is checked on its Test site, every other venue on
    /// Live.
    /// </summary>
    public static TheoryData<ExchangeName, ExchangeSite> Venues => new()
    {
        { ExchangeName.Binance, ExchangeSite.Live },
        { ExchangeName.Bitget, ExchangeSite.Live },
        { ExchangeName.OKX, ExchangeSite.Live },
        { ExchangeName.GateIO, ExchangeSite.Live },
        { ExchangeName.HTX, ExchangeSite.Live },
        { ExchangeName.Kraken_Spot, ExchangeSite.Live },
        { ExchangeName.UPbit, ExchangeSite.Live },
        { ExchangeName.Coinbase_Advanced, ExchangeSite.Live },
        { ExchangeName.Deribit, ExchangeSite.Test },
        { ExchangeName.HyperLiquid, ExchangeSite.Live },
        { ExchangeName.Zerion, ExchangeSite.Live },
        { ExchangeName.Trezor, ExchangeSite.Live },
        { ExchangeName.VALR, ExchangeSite.Live },
        { ExchangeName.Lighter, ExchangeSite.Live },
    };

    /// <summary>
    /// The key, its secret and its third entry as each venue's key form takes them.
    /// </summary>
    private static ApiKeyFullDTO KeyFor(ExchangeName exchange, ExchangeSite site) => new()
    {
        UniqueId = Guid.NewGuid().ToString(),
        ExchangeName = exchange,
        Site = site,
        AccountName = exchange + " check",
        Id = exchange switch
        {
            ExchangeName.HyperLiquid or ExchangeName.Zerion => "0x1111111111111111111111111111111111111111",
            ExchangeName.Trezor => "bc1qexampleaddress",
            _ => "venue-key",
        },
        Secret = exchange switch
        {
            ExchangeName.Kraken_Spot => Convert.ToBase64String(Encoding.UTF8.GetBytes("kraken-private-key")),
            ExchangeName.Coinbase_Advanced => CoinbasePem,
            ExchangeName.HyperLiquid => "0x" + new string('2', 64),
            _ => "venue-secret-of-forty-characters-000000",
        },
        ThirdEntry = exchange == ExchangeName.Lighter ? "42" : "venue-passphrase",
    };

    /// <summary>
    /// What marks the request as the venue's own: its signature where the venue signs its key
    /// check, else the account it asks about.
    /// </summary>
    private static void AssertSigned(ExchangeName exchange, Captured request)
    {
        // A venue with no case here is checked only for having sent a request.
        switch (exchange)
        {
            case ExchangeName.Binance:
                Assert.Equal("venue-key", request.Header("X-MBX-APIKEY"));
                // The $ anchor means the signature must be the last query parameter, after
                // timestamp and recvWindow, and must be 64 lowercase hex digits.
                Assert.Matches("[?&]timestamp=[0-9]+&recvWindow=[0-9]+&signature=[0-9a-f]{64}$", request.PathAndQuery);
                break;
            case ExchangeName.Bitget:
                Assert.Equal(("venue-key", "venue-passphrase"), (request.Header("ACCESS-KEY"), request.Header("ACCESS-PASSPHRASE")));
                Assert.NotEmpty(request.Header("ACCESS-SIGN"));
                break;
            case ExchangeName.OKX:
                Assert.Equal(("venue-key", "venue-passphrase"), (request.Header("OK-ACCESS-KEY"), request.Header("OK-ACCESS-PASSPHRASE")));
                Assert.NotEmpty(request.Header("OK-ACCESS-SIGN"));
                break;
            case ExchangeName.GateIO:
                Assert.Equal("venue-key", request.Header("KEY"));
                // Only the signature's length is checked, not its value.
                Assert.Equal(128, request.Header("SIGN").Length);
                break;
            case ExchangeName.HTX:
                Assert.Contains("AccessKeyId=venue-key", request.PathAndQuery);
                Assert.Contains("Signature=", request.PathAndQuery);
                break;
            case ExchangeName.Kraken_Spot:
                Assert.Equal("venue-key", request.Header("API-Key"));
                Assert.NotEmpty(request.Header("API-Sign"));
                Assert.Contains("nonce=", request.Body);
                break;
            case ExchangeName.UPbit:
            case ExchangeName.Coinbase_Advanced:
                Assert.StartsWith("Bearer ", request.Header("Authorization"));
                // Drops the "Bearer " prefix and splits the rest on dots; for example, "Bearer
                // a.b.c" gives three segments.
                Assert.Equal(3, request.Header("Authorization")["Bearer ".Length..].Split('.').Length);
                break;
            case ExchangeName.Deribit:
                // The query and the body are joined, so client_id passes whether it was sent in
                // either one.
                Assert.Contains("client_id=venue-key", request.PathAndQuery + request.Body);
                break;
            case ExchangeName.HyperLiquid:
                Assert.Contains("0x1111111111111111111111111111111111111111", request.Body);
                break;
            case ExchangeName.Zerion:
                // HTTP Basic credentials built from the default secret in KeyFor followed by a
                // colon, that is, the secret as user name with an empty password.
                Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("venue-secret-of-forty-characters-000000:")), request.Header("Authorization"));
                break;
            case ExchangeName.VALR:
                Assert.Equal("venue-key", request.Header("X-VALR-API-KEY"));
                Assert.Equal(128, request.Header("X-VALR-SIGNATURE").Length);
                break;
            case ExchangeName.Lighter:
                // The 42 is Lighter's third entry from KeyFor, sent as the account index.
                Assert.Contains("/api/v1/account?by=index&value=42", request.PathAndQuery);
                break;
            case ExchangeName.Trezor:
                Assert.Contains("addr=bc1qexampleaddress", request.PathAndQuery);
                break;
        }
    }

    [Theory]
    [MemberData(nameof(Venues))]
    public async Task SubWay_creates_the_venue_and_its_key_check_is_signed(ExchangeName exchange, ExchangeSite site)
    {
        var requests = new List<Captured>();
        var listener = WebApplication.CreateBuilder();
        // Port 0 makes the OS pick a free port; app.Urls holds the real address only after
        // StartAsync.
        listener.WebHost.UseUrls("http://127.0.0.1:0");
        await using var app = listener.Build();
        app.Run(async context =>
        {
            // The body is read before taking the lock so that the lock is held only while the list
            // is changed.
            var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            // The listener handles requests on server threads while the test reads the list, so
            // both sides lock it.
            lock (requests)
            {
                requests.Add(new Captured(context.Request.Method, context.Request.Path + context.Request.QueryString, context.Request.Headers.ToDictionary(h => h.Key.ToLowerInvariant(), h => h.Value.ToString()), body));
            }
            // Refusing every call makes the validation fail, so Assert.False below holds whatever
            // the venue's code does next.
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync("{}");
        });
        await app.StartAsync();

        var settingsService = _fixture.Get<IEngineSettingsService>();
        // The clone is changed and then written back through UpdateTo, because the engine reads
        // the base address from the settings service.
        var settings = settingsService.GetEngineSettingsClone();
        settings.ExchangeRestBaseAddress = app.Urls.First();
        settingsService.UpdateTo(settings);
        try
        {
            // The key's UniqueId is a new Guid on each call, so each case validates a key not seen
            // before.
            var result = await _fixture.Keys.ValidateApiKey(KeyFor(exchange, site), new ValidationParameters());

            Assert.False(result.Valid);
            Captured request;
            lock (requests)
            {
                // The validation error goes into the failure message to show why no request
                // reached the listener.
                Assert.True(requests.Count > 0, $"No request arrived: {result.Error}");
                // Only the first request is checked, so whatever request a venue sends first must
                // carry its credentials.
                request = requests[0];
            }
            AssertSigned(exchange, request);
        }
        finally
        {
            // Runs even when an assert fails, because every test class in the SubWay collection
            // shares this fixture's settings service.
            settings.ExchangeRestBaseAddress = string.Empty;
            settingsService.UpdateTo(settings);
        }
    }
}
