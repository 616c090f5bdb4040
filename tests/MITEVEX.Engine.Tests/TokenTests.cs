using System.IdentityModel.Tokens.Jwt;
using MITEVEX.Engine.Services;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Tests;

public class TokenTests
{
    [Fact]
    public async Task TokenNearItsExpiryIsRefreshed()
    {
        // Tokens of ten minutes are inside the fifteen-minute renewal window from the start.
        await using var engine = await EngineContext.StartAsync("--token-minutes", "10");
        var secret = engine.AddAuthenticatorUser("ada@example.com");
        var webService = engine.Get<SW_WebService>();
        await engine.Get<IUserService>().Login("ada@example.com", EngineContext.CurrentCode(secret), EngineContext.NewDevice());
        var first = webService.AccessToken!;
        // Waiting over a second makes the renewed token's expiry differ, since JWT expiry is
        // counted in whole seconds.
        await Task.Delay(1100);

        await webService.CheckTokenExpiry();

        var refreshed = webService.AccessToken!;
        Assert.NotEqual(first, refreshed);
        // Expiry times are read straight from the JWTs without validating them.
        Assert.True(new JwtSecurityToken(refreshed).ValidTo > new JwtSecurityToken(first).ValidTo);
        // The renewed token must also work for a later request, with no sign-in asked for.
        Assert.NotNull(await webService.GetBillingAccount());
        Assert.Equal(0, engine.ReAuthentication.Requests);
    }

    [Fact]
    public async Task FailedRefreshKeepsTheStillValidToken()
    {
        await using var engine = await EngineContext.StartAsync("--token-minutes", "10");
        var secret = engine.AddAuthenticatorUser("ada@example.com");
        var webService = engine.Get<SW_WebService>();
        await engine.Get<IUserService>().Login("ada@example.com", EngineContext.CurrentCode(secret), EngineContext.NewDevice());
        var token = webService.AccessToken!;
        await engine.StopSignInServiceAsync();

        await webService.CheckTokenExpiry();

        // The old token is kept and no sign-in is asked for, since it is still valid for about ten
        // minutes.
        Assert.Equal(token, webService.AccessToken);
        Assert.Equal(0, engine.ReAuthentication.Requests);
    }

    [Fact]
    public async Task ExpiredTokenIsRefusedAndSignInIsAskedFor()
    {
        // 0.02 minutes is 1.2 seconds, so the 1.5 second wait below lets the token expire.
        await using var engine = await EngineContext.StartAsync("--token-minutes", "0.02");
        var secret = engine.AddAuthenticatorUser("ada@example.com");
        var webService = engine.Get<SW_WebService>();
        await engine.Get<IUserService>().Login("ada@example.com", EngineContext.CurrentCode(secret), EngineContext.NewDevice());
        await Task.Delay(1500);

        // A request with the expired token gives null and must ask for re-authentication at least
        // once.
        Assert.Null(await webService.GetBillingAccount());
        Assert.True(engine.ReAuthentication.Requests > 0);
    }
}
