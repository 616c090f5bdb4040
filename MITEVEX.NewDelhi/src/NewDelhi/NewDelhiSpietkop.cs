using System.Diagnostics;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.NewDelhi;
using MITEVEX.Engine.Services;
using MITEVEX.NewDelhi.Authentication;
using ILogger = MITEVEX.Models.Interfaces.ILogger;

namespace MITEVEX.NewDelhi;

/// <summary>
/// Hosts the NewDelhi API in the program: Kestrel on 127.0.0.1 with the controllers of this
/// assembly and the /ws WebSocket. The controllers are made from the program's own services, so
/// they work on the program's SubWay, algos, bots and automations. Every request passes the
/// signature check first; Debug builds check nothing, as their client side signs nothing.
/// </summary>
public sealed class NewDelhiSpietkop : IAPISpietkop
{
    private readonly IServiceProvider _services;
    private readonly ILogger _logger;
    private WebApplication? _app;
    private Task _stopping = Task.CompletedTask;

    public NewDelhiSpietkop(IServiceProvider services, ILogger logger)
    {
        _services = services;
        _logger = logger;
    }

    /// <summary>
    /// The port the API listens on: HTTP on NewDelhiStatics.HttpPort in Debug builds, else HTTPS on
    /// NewDelhiStatics.HttpsPort, as LocalHostServerCredentials expects. 0 takes a free port.
    /// </summary>
    public int Port { get; set; } = BuildConfigStatics.IsDebug ? NewDelhiStatics.HttpPort : NewDelhiStatics.HttpsPort;

    /// <summary>
    /// Where the running API answers, with a trailing slash; null while it is stopped.
    /// </summary>
    public Uri? BaseAddress { get; private set; }

    public async Task StartAPI()
    {
        if (_app != null)
        {
            return;
        }

        // A stop still under way frees the port first.
        await _stopping;

        var keyCache = new NewDelhiClientPublicKeyCache(_services.GetRequiredService<SW_WebService>().GetNewDelhiClientPublicKeys, _logger, TimeProvider.System);
        ISignatureVerificationService verification = BuildConfigStatics.IsDebug
            ? new DebugSignatureVerificationService(keyCache)
            : new SignatureVerificationService(keyCache);
        if (BuildConfigStatics.IsNotDebug)
        {
            await keyCache.Initialize();
        }

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, Port, listen =>
        {
            if (BuildConfigStatics.IsNotDebug)
            {
                listen.UseHttps();
            }
        }));
        // The program owns the process: its signals are not the API's.
        builder.Services.AddSingleton<IHostLifetime, InProcessLifetime>();
        builder.Services.AddSingleton<IControllerActivator>(new EngineControllerActivator(_services));
        // The client side reads the answers through SWSerializer, so they are written as it writes.
        // It leaves null members out, so a model's non-nullable strings are not required.
        builder.Services.AddControllers(mvc => mvc.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true).AddApplicationPart(typeof(NewDelhiSpietkop).Assembly).AddJsonOptions(json =>
        {
            json.JsonSerializerOptions.PropertyNamingPolicy = SWSerializer.DefaultOptions.PropertyNamingPolicy;
            json.JsonSerializerOptions.NumberHandling = SWSerializer.DefaultOptions.NumberHandling;
            json.JsonSerializerOptions.IncludeFields = SWSerializer.DefaultOptions.IncludeFields;
        });
        // The API description the DevTools' View Swagger opens; models are named by full name, as
        // several namespaces hold classes of one name.
        builder.Services.AddSwaggerGen(swagger => swagger.CustomSchemaIds(type => type.FullName));

        var app = builder.Build();
        app.UseWebSockets();
        app.Use(async (context, next) =>
        {
            var (success, message) = await verification.VerifySignature(context);
            if (!success)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsync(message);
                return;
            }

            await next(context);
        });
        app.UseSwagger();
        app.UseSwaggerUI();
        app.MapControllers();

        await app.StartAsync();
        var scheme = BuildConfigStatics.IsDebug ? Uri.UriSchemeHttp : Uri.UriSchemeHttps;
        var port = new Uri(app.Urls.First()).Port;
        BaseAddress = new Uri($"{scheme}://127.0.0.1:{port}/");
        _app = app;
        await _logger.Info($"NewDelhi API listening on {BaseAddress}");
    }

    public void StopAPIIfItIsSet()
    {
        var app = Interlocked.Exchange(ref _app, null);
        if (app == null)
        {
            return;
        }

        BaseAddress = null;
        // Stopping signals ApplicationStopping first, which ends every open /ws read loop, so the
        // host closes at once. It runs off the caller's (UI) thread and the caller does not wait.
        _stopping = Task.Run(async () =>
        {
            try
            {
                await app.StopAsync();
                await app.DisposeAsync();
            }
            catch (Exception e)
            {
                await _logger.Error(e, nameof(StopAPIIfItIsSet));
            }
        });
    }

    /// <summary>
    /// Opens the running API's Swagger page in the system browser.
    /// </summary>
    public void ViewSwagger()
    {
        var address = BaseAddress ?? throw new InvalidOperationException("The NewDelhi API is not running.");
        Process.Start(new ProcessStartInfo(new Uri(address, "swagger").AbsoluteUri) { UseShellExecute = true });
    }

    private sealed class EngineControllerActivator(IServiceProvider services) : IControllerActivator
    {
        public object Create(ControllerContext context) =>
            ActivatorUtilities.CreateInstance(services, context.ActionDescriptor.ControllerTypeInfo.AsType());

        public void Release(ControllerContext context, object controller)
        {
        }
    }

    private sealed class InProcessLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
