/*
 * Keeps an application-wide "UserCurrency" resource in step with the engine settings service. The
 * static constructor seeds a placeholder. InitializeUserCurrencyExtension moves the subscription
 * to the given service and writes its current base currency. Each later change is scheduled on the
 * UI thread before the resource is written.
 */
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using System.Reactive.Concurrency;

namespace MITEVEX.Views.MarkupExtensions;

public sealed class UserCurrencyUpdater
{
    private static IEngineSettingsService? _engineSettingsService;

    static UserCurrencyUpdater() => UpdateUserCurrency("NOT SET");

    public static void  InitializeUserCurrencyExtension(IEngineSettingsService engineSettingsService)
    {
        // Calling again with the same service does nothing, so no duplicate subscription is made.
        if (_engineSettingsService == engineSettingsService)
            return;

        if (_engineSettingsService != null)
            _engineSettingsService.SubscribeToSettingsChanged(SWSubscribeType.Unsubscribe, SettingsChanged);
        _engineSettingsService = engineSettingsService;

        _engineSettingsService.SubscribeToSettingsChanged(SWSubscribeType.OnlyChanges, SettingsChanged);
        UpdateUserCurrency(_engineSettingsService.GetUserBaseCurrency());
    }

    private static Task SettingsChanged(EngineSettingsDTO param)
    { 
        RxApp.MainThreadScheduler.Schedule(() => UpdateUserCurrency(param.UserBaseCurrency)); 

        return Task.CompletedTask;
    }

    private static void UpdateUserCurrency(string value)
    {
        // If no Application exists yet, the update is dropped; this includes the placeholder when
        // the static constructor runs that early.
        if (Application.Current == null)
            return;

        // An equal value already stored is not written again.
        if (Application.Current.Resources.TryGetResource("UserCurrency", null, out var userCurr) == true && Equals(userCurr, value) == true)
            return;

        Application.Current.Resources["UserCurrency"] = value;
    }
}
