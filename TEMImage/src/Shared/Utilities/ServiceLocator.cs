using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;

namespace TEMImage.Shared.Utilities;

/// <summary>
/// Global service resolver — while not ideal, it exists as a transitional
/// arrangement until the number of singletons starts to become controllable.
/// </summary>
public static class ServiceLocator
{
    private static IServiceProvider? _provider;
    /// <summary>
    /// Not synchronized, so registration and lookup from several threads at once are unsafe.
    /// </summary>
    private static readonly Dictionary<Type, object> _overrides = new();

    public static void SetProvider(IServiceProvider provider)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    }

    /// <summary>
    /// Injects a service instance manually, overriding the DI container.
    /// Useful for mocking/testing, or for forcing a specific implementation
    /// of an interface.
    /// </summary>
    public static void RegisterInstance<T>(T instance)
    {
        // A later call for the same T replaces the earlier instance; the key is the static type T,
        // not the runtime type of instance.
        _overrides[typeof(T)] = instance!;
    }

    /// <summary>Retrieves a required service.</summary>
    public static T Get<T>()
    {
        // Overrides are checked before the provider, so they work even before SetProvider is
        // called.
        if (_overrides.TryGetValue(typeof(T), out var overrideInstance))
        {
            return (T)overrideInstance;
        }

        if (_provider is null)
        {
            throw new InvalidOperationException("ServiceLocator is not initialized. Call ServiceLocator.SetProvider() during startup before using Get<T>().");
        }

        return _provider.GetRequiredService<T>();
    }

    /// <summary>
    /// Retrieves a service if available; returns false instead of throwing on failure.
    /// Use this for services that may not be registered.
    /// </summary>
    public static bool TryGet<T>(out T service) where T : class
    {
        if (_overrides.TryGetValue(typeof(T), out var overrideInstance))
        {
            service = (T)overrideInstance;
            return true;
        }

        if (_provider is null)
        {
            service = null!;
            return false;
        }

        // GetService returns null for unregistered types; the null-forgiving operator only
        // silences the compiler, and the check below reports false.
        service = _provider.GetService<T>()!;
        return service != null;
    }
}
