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
        Assert.False(string.IsNullOrEmpty(engine.Get<SW_WebService>().AccessToken));
        // A device the account does not know yet gets no session until the app adds it.
        Assert.Null(response.User.SessionId);
        var computer = await userService.AddComputer("ada@example.com", "Desk", device);
        Assert.True(await userService.CreateSession(computer.ComputerId) > 0);
    }
}
