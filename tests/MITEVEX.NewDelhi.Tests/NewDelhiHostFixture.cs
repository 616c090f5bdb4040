using System.Net.Http.Json;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges.Tests;
using MITEVEX.Engine.NewDelhi;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.NewDelhi.Tests;

/// <summary>
/// The program's engine with its NewDelhi API started in-process, as the DevTools StartAPI command
/// starts it, on a free loopback port.
/// </summary>
public sealed class NewDelhiHostFixture : IAsyncLifetime
{
    public SubWayFixture Engine { get; } = new();
    public NewDelhiSpietkop Host { get; private set; } = null!;
    public HttpClient Http { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Host = new NewDelhiSpietkop(Engine.Get<IServiceProvider>(), Engine.Get<ILogger>()) { Port = 0 };
        IAPISpietkop api = Host;
        await api.StartAPI();
        Http = new HttpClient { BaseAddress = Host.BaseAddress };
    }

    /// <summary>
    /// The answer of a route, read as the engine's client side reads it.
    /// </summary>
    public async Task<T> Read<T>(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {body}");
        return body.Deserialize<T>()!;
    }

    public async Task<T> Get<T>(string route) => await Read<T>(await Http.GetAsync(route));

    public async Task<T> Post<T>(string route, object? body = null) =>
        await Read<T>(await Http.PostAsync(route, body == null ? null : JsonContent.Create(body, body.GetType(), options: SWSerializer.DefaultOptions)));

    public Task DisposeAsync()
    {
        Http.Dispose();
        ((IAPISpietkop)Host).StopAPIIfItIsSet();
        Engine.Dispose();
        return Task.CompletedTask;
    }
}
