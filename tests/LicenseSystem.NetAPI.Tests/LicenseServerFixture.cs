using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;

using LicenseServer;
using LicenseSystem.NetAPI;
using LicenseSystem.NetAPI.EndPoints;
using LicenseSystem.NetAPI.MachineInfo;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LicenseSystem.NetAPI.Tests;

/// <summary>
/// Runs the refusing licence server stand-in in-process on a free loopback port.
/// </summary>
public sealed class LicenseServerFixture : IAsyncLifetime
{
    private WebApplication? _server;

    public string Url { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        _server = LicenseServerApp.Build(["--port", "0"]);
        await _server.StartAsync();
        Url = _server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    public async Task DisposeAsync()
    {
        if (_server is not null)
        {
            await _server.DisposeAsync();
        }
    }
}

/// <summary>
/// A licence client with its own storage folder; the address it talks to is the stand-in's, or a
/// loopback port where nothing listens.
/// </summary>
public sealed class LicenseClientContext : IDisposable
{
    public const string Product = "TEMImage";
    private readonly List<License> _licenses = [];

    public string Directory { get; } = Path.Combine(Path.GetTempPath(), "license-tests", Guid.NewGuid().ToString("N"));

    public StorageManager Storage => new(Product, Directory);

    public License Create(string serverUrl, string productKey = "TEST-KEY", ILogger? logger = null)
    {
        var license = new License(Product, productKey, new HttpEndPoint(serverUrl), new DefaultMachineId("|"),
            version: "1.0.0", requestTimeoutMs: 5000, logger: logger, storage: Storage);
        _licenses.Add(license);
        return license;
    }

    /// <summary>
    /// A licence text with this computer's id, the product as audience and a future expiry, but
    /// without the server's signature.
    /// </summary>
    public string StoreUnsignedLicence()
    {
        var token = new JwtSecurityToken(
            audience: Product,
            claims: [new Claim("uid", new DefaultMachineId("|").GetIdentifier()), new Claim("tTEM", "true")],
            expires: DateTime.UtcNow.AddDays(30));
        var text = new JwtSecurityTokenHandler().WriteToken(token);
        Storage.WriteLicenseText(text);
        return text;
    }

    public static string UnreachableUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    public void Dispose()
    {
        foreach (var license in _licenses)
        {
            license.Dispose();
        }

        try
        {
            System.IO.Directory.Delete(Directory, recursive: true);
        }
        catch (IOException)
        {
            // A disposed client's last state write may still land; the temporary folder is left behind.
        }
    }
}

/// <summary>
/// Keeps what the client logs.
/// </summary>
public sealed class ListLogger : ILogger
{
    public List<string> Messages { get; } = [];

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        lock (Messages)
        {
            Messages.Add(formatter(state, exception));
        }
    }
}
