// Stand-in for the licence server that LicenseSystem.NetAPI (001) and TEMImage talk to. The real
// server can't be had, so this one holds no licences and always refuses: checkout, lease, check-in,
// details and log requests are answered with the error body the client reads
// ({ "errorCode", "errorMessage" }). It listens on 127.0.0.1 only; its port comes from --port or
// LICENSE_SERVER_PORT, and 0 (the default) takes a free one.
using System.Text.Json;

namespace LicenseServer;

public static class LicenseServerApp
{
    private static readonly Dictionary<string, string> RefusalByRoute = new(StringComparer.OrdinalIgnoreCase)
    {
        ["checkout"] = "This product key is not valid: no license can be checked out with it.",
        ["lease"] = "This product key is not valid: the license lease cannot be renewed.",
        ["checkin"] = "This product key is not valid: there is no checked-out license to release.",
        ["details"] = "This product key is not valid: there are no license details for it.",
        ["log"] = "This product key is not valid: the log entry was not accepted."
    };

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var port = builder.Configuration["port"] ?? builder.Configuration["LICENSE_SERVER_PORT"] ?? "0";
        builder.WebHost.UseUrls($"http://127.0.0.1:{int.Parse(port)}");

        var app = builder.Build();
        app.MapPost("/api/license/{route}", async (string route, HttpRequest request) =>
        {
            if (!RefusalByRoute.TryGetValue(route, out var refusal))
            {
                return Results.NotFound();
            }

            // Every client request names its product key; one without it is malformed.
            if (string.IsNullOrWhiteSpace(await ReadProductKeyAsync(request)))
            {
                return Results.Json(new { ErrorCode = "InvalidRequest", ErrorMessage = "The request has no product key." },
                    statusCode: StatusCodes.Status400BadRequest);
            }

            return Results.Json(new { ErrorCode = "ProductKeyInvalid", ErrorMessage = refusal },
                statusCode: StatusCodes.Status403Forbidden);
        });
        return app;
    }

    private static async Task<string?> ReadProductKeyAsync(HttpRequest request)
    {
        try
        {
            using var body = await JsonDocument.ParseAsync(request.Body);
            return body.RootElement.ValueKind == JsonValueKind.Object
                   && body.RootElement.TryGetProperty("ProductKey", out var key)
                   && key.ValueKind == JsonValueKind.String
                       ? key.GetString()
                       : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
