/*
 * Registers dialogs and windows with dependency injection. Each view type is transient, so every
 * resolve yields a new window, while the managing service is a singleton or transient as the
 * caller asks.
 */
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Shared.Extensions
{
    public static class ServiceCollectionDialogExtension
    {
        public static IServiceCollection RegisterDialog<TView, TKey>(this IServiceCollection services, bool singleton = false) where TView : Window
        {
            if (singleton)
            {
                // As a singleton, one DialogService, and so one current window, is shared by every
                // consumer of IDialog<TKey>; transient gives each consumer its own.
                services.AddSingleton<IDialog<TKey>, DialogService<TKey, TView>>();
            }
            else
            {
                services.AddTransient<IDialog<TKey>, DialogService<TKey, TView>>();
            }

            services.AddTransient<TView>();
            return services;
        }

        public static IServiceCollection RegisterWindow<TView, TInfo>(this IServiceCollection services) where TView : Window
        {
            // Window hosts are always singletons, so one host tracks every open window of this
            // view type.
            services.AddSingleton<IWindowHost<TInfo>, WindowHost<TInfo, TView>>();
            services.AddTransient<TView>();
            return services;
        }
    }
}
