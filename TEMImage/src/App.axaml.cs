using System.ComponentModel;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using TEMImage.Features.License.Domain.Interfaces;
using TEMImage.Features.Startup.Presentation.Adapters;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.UI.Pages.Main;
using TEMImage.Shared.UI.Theme;

namespace TEMImage;

/// <summary>
/// The Avalonia application: shows the main window from the program's host, runs the startup
/// licence check and welcome dialog over it, and releases the licence before the window closes.
/// </summary>
public partial class App : Application
{
    private readonly LicenseExitReleaseGate _licenseExitRelease = new();

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && Program.AppHost is { } host)
        {
            var services = host.Services;
            services.GetRequiredService<ThemeConfigurationService>().ConfigureTheme();
            // Feature services that set themselves up when created are created once here.
            _ = services.GetServices<IFeatureStartup>().ToList();

            var mainWindow = services.GetRequiredService<MainWindow>();
            mainWindow.DataContext = services.GetRequiredService<MainWindowViewModel>();
            mainWindow.Closing += (_, e) => OnMainWindowClosing(mainWindow, services, e);
            desktop.MainWindow = mainWindow;

            // Without a licence the program ends once the startup check has said so.
            mainWindow.Opened += async (_, _) =>
            {
                if (!await services.GetRequiredService<StartupOrchestrator>().RunAsync(mainWindow, true))
                {
                    mainWindow.Close();
                }
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The first close is held back while the licence is checked in; the window closes for good
    /// once that has finished, whatever its result.
    /// </summary>
    private async void OnMainWindowClosing(MainWindow mainWindow, System.IServiceProvider services, CancelEventArgs e)
    {
        if (_licenseExitRelease.IsFinished)
        {
            return;
        }

        e.Cancel = true;
        if (!_licenseExitRelease.TryBegin())
        {
            return;
        }

        try
        {
            await services.GetRequiredService<ILicenseApi>().CheckInWhenLastInstanceAsync();
        }
        finally
        {
            _licenseExitRelease.Complete();
            mainWindow.Close();
        }
    }
}
