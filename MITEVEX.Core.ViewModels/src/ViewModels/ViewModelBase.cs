using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.Logging;
using MITEVEX.Core.ViewModels.Services.Dialogs;

namespace MITEVEX.Core.ViewModels.ViewModels;

public class ViewModelBase : ObservableObject, IServiceTarget
{
    private Dictionary<(Type type, object key), object>? _registeredServices;

    private protected Microsoft.Extensions.Logging.ILogger? Logger => Ioc.Default.GetService<Microsoft.Extensions.Logging.ILogger>();

    void IServiceTarget.RegisterService(Type type, object serviceInstance, object? key)
    {
        // A null key is stored as the empty string, so null and "" address the same default slot.
        var serviceKey = (type, key ?? string.Empty);
        _registeredServices ??= [];
        // The first registration for a type and key wins; later ones are silently ignored.
        _ = _registeredServices.TryAdd(serviceKey, serviceInstance);
    }

    void IServiceTarget.ClearServices()
    {
        //Close all opened IOverlayDialogServices
        try
        {
            if (_registeredServices != null)
            {
                // If one Close throws, the remaining dialogs are not closed, but the registry is
                // still cleared below.
                foreach (var service in _registeredServices.Values)
                {
                    if (service is IOverlayDialogService overlayDialogService)
                    {
                        overlayDialogService.Close();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Caught exception when trying to close IOverlayDialogServices in ClearServices.");
        }

        _registeredServices?.Clear();
        _registeredServices = null;
    }

    public T? GetService<T>(object? key = null)
    {
        if (_registeredServices == null)
        {
            return default;
        }
        var searchKey = (typeof(T), key ?? string.Empty);
        //First we look for a service with the provided key, regardless of whether it is empty or not
        if (_registeredServices.TryGetValue(searchKey, out var matchingService))
        {
            return (T)matchingService;
        }
        //If the key is set, but no service with this key was found, we fall back to the default one (omitting key)
        if (searchKey.Item2 is not string s || s.Length > 0)
        {
            // A keyed miss retries the unkeyed default; a lookup without a key already tried it.
            searchKey = (typeof(T), string.Empty);
            if (_registeredServices.TryGetValue(searchKey, out var fallbackService))
            {
                return (T)fallbackService;
            }
        }
        return default;
    }
}
