using MITEVEX.Engine.Services;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Tests;

public class DeviceAuthorisationTests
{
    /// <summary>
    /// UserService mails the key before storing it, and the mail key is a hidden setting, so the
    /// key is stored here through the web service as UserService does after mailing it.
    /// </summary>
    [Fact]
    public async Task NewDeviceIsAuthorisedOnlyThroughItsMailedKey()
    {
        await using var engine = await EngineContext.StartAsync();
        var secret = engine.AddAuthenticatorUser("ada@example.com");
        var userService = engine.Get<IUserService>();
        var webService = engine.Get<SW_WebService>();
        var device = EngineContext.NewDevice();
        await userService.Login("ada@example.com", EngineContext.CurrentCode(secret), device);
        var computer = await userService.AddComputer("ada@example.com", "Desk", device);
        Assert.False(computer.IsAuthorized);

        var authKey = Guid.NewGuid();
        Assert.True(await webService.SetComputerAuthorizationKey(computer.ComputerId, authKey));
        using var http = new HttpClient { BaseAddress = new Uri(engine.SignInServiceUrl) };
        Assert.False((await http.GetAsync($"/authorizeDevice?authKey={Guid.NewGuid()}")).IsSuccessStatusCode);
        Assert.False(await userService.IsPCAuthorised(computer.ComputerId));

        Assert.True((await http.GetAsync($"/authorizeDevice?authKey={authKey}")).IsSuccessStatusCode);

        Assert.True(await userService.IsPCAuthorised(computer.ComputerId));
        // Signing in again from the authorised device brings its session and computer at once.
        var again = await userService.Login("ada@example.com", EngineContext.CurrentCode(secret), device);
        Assert.True(again.Computer!.IsAuthorized);
        Assert.True(again.User!.SessionId > 0);
    }
}
