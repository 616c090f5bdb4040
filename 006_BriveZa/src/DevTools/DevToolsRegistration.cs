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
}
