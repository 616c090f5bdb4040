/*
 * Adds the default IHttpClientFactory and sets a fixed TEMimage/1.0 user agent header on every
 * client it creates.
 */
using Microsoft.Extensions.DependencyInjection;

namespace TEMImage.Shared.Extensions;

public static class ServiceCollectionHttpClientExtension
{
    public static IServiceCollection AddHttpClientDefaults(this IServiceCollection services)
    {
        services.AddHttpClient();
        services.ConfigureHttpClientDefaults(builder =>
            builder.ConfigureHttpClient(client =>
                client.DefaultRequestHeaders.UserAgent.ParseAdd("TEMimage/1.0")));
        return services;
    }
}
