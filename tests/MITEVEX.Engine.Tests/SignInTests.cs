using MITEVEX.Engine.Services;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Tests;

public class SignInTests
{
    [Fact]
    public async Task SignInByEmailWithOneTimeCode()
    {
        await using var engine = await EngineContext.StartAsync();
        var secret = engine.AddAuthenticatorUser("ada@example.com");
        var userService = engine.Get<IUserService>();
        var device = EngineContext.NewDevice();

        var response = await userService.Login("ada@example.com", EngineContext.CurrentCode(secret), device);

        Assert.True(response.Success);
        Assert.Equal("ada@example.com", response.User!.Email);
        // A successful login leaves an access token in the web service.
        Assert.False(string.IsNullOrEmpty(engine.Get<SW_WebService>().AccessToken));
        // A device the account does not know yet gets no session until the app adds it.
        Assert.Null(response.User.SessionId);
        var computer = await userService.AddComputer("ada@example.com", "Desk", device);
        Assert.True(await userService.CreateSession(computer.ComputerId) > 0);
        Assert.Single(engine.SignInState.SessionsOf("ada@example.com"));
    }

    [Fact]
    public async Task WrongOneTimeCodeGivesNoToken()
    {
        await using var engine = await EngineContext.StartAsync();
        var secret = engine.AddAuthenticatorUser("ada@example.com");
        var code = EngineContext.CurrentCode(secret);
        // Adds one and wraps within six digits, so 123456 becomes 123457 and 999999 becomes
        // 000000; the format stays valid while the value differs from the current code.
        var wrongCode = ((int.Parse(code) + 1) % 1_000_000).ToString("D6");

        var response = await engine.Get<IUserService>().Login("ada@example.com", wrongCode, EngineContext.NewDevice());

        Assert.False(response.Success);
        Assert.Null(response.User);
        // A failed login stores no token.
        Assert.Null(engine.Get<SW_WebService>().AccessToken);
    }

    [Fact]
    public async Task GuestSignIn()
    {
        await using var engine = await EngineContext.StartAsync();
        var userService = engine.Get<IUserService>();
        var device = EngineContext.NewDevice();

        var response = await userService.LoginAsGuest(device);

        Assert.True(response.Success);
        // Unlike the email sign-in above, a guest sign-in is expected to arrive with its device
        // already authorised and with a session.
        Assert.True(response.User!.IsGuest());
        Assert.True(response.Computer!.IsAuthorized);
        Assert.True(response.User.SessionId > 0);
        // The same device comes back as the same guest.
        var again = await userService.LoginAsGuest(device);
        // Reusing the same Device value, and so the same DeviceIdHash, yields the same guest
        // email.
        Assert.Equal(response.User.Email, again.User!.Email);
    }

    [Fact]
    public async Task Registration()
    {
        await using var engine = await EngineContext.StartAsync();
        var userService = engine.Get<IUserService>();
        // Registration needs the id of the terms now required, so it is read from the service
        // first.
        var terms = await userService.GetRequiredTermsOfService(1, new NuGet.Versioning.SemanticVersion(1, 0, 0));
        Assert.False((await userService.UserExists("grace@example.com")).Exists);

        await userService.RegisterUser(terms.Id, "grace@example.com", "Grace", "Hopper", "", OTPType.GoogleAuthenticator, "JBSWY3DPEHPK3PXP", EngineContext.NewDevice());

        var exists = await userService.UserExists("grace@example.com");
        Assert.True(exists.Exists);
        Assert.True(exists.AuthenticationConfigured);
    }

    [Fact]
    public async Task RegistrationAgainstOtherTermsFails()
    {
        await using var engine = await EngineContext.StartAsync();

        var ex = await Assert.ThrowsAsync<Exception>(() => engine.Get<IUserService>().RegisterUser(99, "grace@example.com", "Grace", "Hopper", "", OTPType.GoogleAuthenticator, "JBSWY3DPEHPK3PXP", EngineContext.NewDevice()));

        Assert.Contains("does not exist", ex.Message);
    }

    [Fact]
    public async Task AcceptingTerms()
    {
        await using var engine = await EngineContext.StartAsync();
        var secret = engine.AddAuthenticatorUser("ada@example.com");
        // A newer terms version was published since the account accepted one.
        engine.SignInState.RequireAccount("ada@example.com").AcceptedTermsId = null;
        var userService = engine.Get<IUserService>();
        await userService.Login("ada@example.com", EngineContext.CurrentCode(secret), EngineContext.NewDevice());

        // Before acceptance the check reports the requirement as unmet and carries the required
        // version, whose id is then acknowledged.
        var before = await userService.UserHasAcknowledgedRequiredTermsOfService(1);
        Assert.False(before!.IsRequiredVersionMet);
        Assert.True(await userService.AcknowledgeTermsOfService(before.RequiredVersion.Id));

        Assert.True((await userService.UserHasAcknowledgedRequiredTermsOfService(1))!.IsRequiredVersionMet);
    }
}
