using Microsoft.Extensions.DependencyInjection;
using MITEVEX.ViewModels.ViewModels.DevTools;

namespace BriveZa.DevTools;

/// <summary>
/// Fluent ServiceCollection extensions for registering DevTools.
/// </summary>
public static class DevToolsRegistration
{
    /// <summary>
    /// Registers a DevTool with the DevTools side bar and adds it as a transient service.
    /// </summary>
    /// <typeparam name="TService">The DevTool service type.</typeparam>
    /// <param name="collection">The service collection.</param>
    /// <returns>The collection for fluent chaining.</returns>
    public static IServiceCollection AddDevTool<TService>(this IServiceCollection collection)
    {
        // Register metadata with the side bar
        DevToolsSideBarViewModel.RegisterDevTool(typeof(TService));

        // Register the service
        return collection.AddTransient(typeof(TService));
    }

    /// <summary>
    /// Registers a DevTool that the factory creates, for a tool whose values are set as it is made.
    /// </summary>
    public static IServiceCollection AddDevTool<TService>(this IServiceCollection collection, Func<IServiceProvider, TService> factory)
        where TService : class
    {
        DevToolsSideBarViewModel.RegisterDevTool(typeof(TService));
        return collection.AddTransient(factory);
    }
}
