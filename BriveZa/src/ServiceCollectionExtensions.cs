/*
 * Registers dock state, factory and serializer singletons in a service collection, returning it
 * for chaining.
 */
using Microsoft.Extensions.DependencyInjection;
using Dock.Model.Core;
using Dock.Model;

namespace BriveZa;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddDock<TFactory, TSerializer>(this IServiceCollection services)
        where TFactory : class, IFactory
        where TSerializer : class, IDockSerializer
    {
        services.AddSingleton<IDockState, DockState>();

        services.AddSingleton<TFactory>();
        // Resolving the interface through the concrete registration makes IFactory and TFactory
        // yield one shared instance, not two.
        services.AddSingleton<IFactory>(sp => sp.GetRequiredService<TFactory>());

        services.AddSingleton<TSerializer>();
        services.AddSingleton<IDockSerializer>(sp => sp.GetRequiredService<TSerializer>());

        return services;
    }
}
