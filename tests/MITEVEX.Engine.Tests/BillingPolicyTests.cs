using MITEVEX.Engine.Credentials;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Tests;

public class BillingPolicyTests
{
    /// <summary>
    /// Registers the account with a fresh authenticator secret, signs in with the code that secret
    /// gives now, and hands the returned user to the credentials manager; the caller owns the
    /// returned context and disposes it.
    /// </summary>
    private static async Task<EngineContext> SignedInEngine(string email)
    {
        var engine = await EngineContext.StartAsync();
        var secret = engine.AddAuthenticatorUser(email);
        var response = await engine.Get<IUserService>().Login(email, EngineContext.CurrentCode(secret), EngineContext.NewDevice());
        engine.Get<ICredentialsManager>().SetSignedInUser(response.User!);
        return engine;
    }

    /// <summary>
    /// Polls every 50 ms for at most 300 tries, about 15 seconds, then asserts the condition once
    /// more so a timeout fails the test instead of returning quietly.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 300 && !condition(); i++)
        {
            await Task.Delay(50);
        }
        Assert.True(condition());
    }

    [Fact]
    public async Task UnpaidUserIsRefusedAndTestnetIsAllowed()
    {
        await using var engine = await SignedInEngine("ada@example.com");
        var policy = engine.Get<IEngineSideBillingPolicy>();
        var credentials = engine.Get<CredentialsManager>();
        // Acknowledging first leaves the unpaid state as the only reason left to refuse the
        // production order below.
        await engine.Get<IUserService>().AcknowledgeCurrentBillingPolicy();

        // The account counts as blocked until the session check-in answers, and the service answers
        // "blocked" for an unpaid account.
        Assert.False(await policy.AllowUserToPlaceOrderFrom(ExchangeName.Bybit, ExchangeSite.Production, OrderCreationSource.DMA));
        // A testnet order is allowed even while the account still counts as blocked.
        Assert.True(await policy.AllowUserToPlaceOrderFrom(ExchangeName.Bybit, ExchangeSite.Testnet, OrderCreationSource.DMA));

        // Once the account is paid, the next sign-in's check-in lifts the block.
        engine.SignInState.SetBilling("ada@example.com", credits: 1000, billingAccountBlocked: false);
        // Setting the same user again is what starts the new check-in; the block flag changes
        // later, hence the polling.
        credentials.SetSignedInUser(credentials.SignedInUser!);
        await WaitUntil(() => !credentials.IsBillingAccountBlocked);
        Assert.True(await policy.AllowUserToPlaceOrderFrom(ExchangeName.Bybit, ExchangeSite.Production, OrderCreationSource.DMA));
    }

    [Fact]
    public async Task PaidUserWhoHasNotAcknowledgedThePolicyIsRefused()
    {
        await using var engine = await SignedInEngine("ada@example.com");
        // Zero credits but not blocked; AcknowledgeCurrentBillingPolicy is never called, so the
        // missing acknowledgement is what must cause the refusal.
        engine.SignInState.SetBilling("ada@example.com", credits: 0, billingAccountBlocked: false);
        var credentials = engine.Get<CredentialsManager>();
        credentials.SetSignedInUser(credentials.SignedInUser!);
        await WaitUntil(() => !credentials.IsBillingAccountBlocked);

        Assert.False(await engine.Get<IEngineSideBillingPolicy>().AllowUserToPlaceOrderFrom(ExchangeName.Bybit, ExchangeSite.Production, OrderCreationSource.DMA));
    }

    [Fact]
    public async Task GuestWithoutCreditsIsRefused()
    {
        await using var engine = await EngineContext.StartAsync();
        var response = await engine.Get<IUserService>().LoginAsGuest(EngineContext.NewDevice());
        engine.Get<ICredentialsManager>().SetSignedInUser(response.User!);
        var policy = engine.Get<IEngineSideBillingPolicy>();

        // The guest's policy id is expected to be 3, and without credits that policy still refuses
        // a production order.
        Assert.Equal(3, policy.BillingPolicyId);
        Assert.False(await policy.AllowUserToPlaceOrderFrom(ExchangeName.Bybit, ExchangeSite.Production, OrderCreationSource.DMA));
    }
}
