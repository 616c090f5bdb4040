using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using LicenseServer;
using LicenseSystem.NetAPI;
using LicenseSystem.NetAPI.EndPoints;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TEMImage.Features.License;
using TEMImage.Features.License.Data.Adapters;
using TEMImage.Features.License.Domain.Interfaces;
using TEMImage.Features.License.Presentation.ViewModels;
using TEMImage.Features.License.Presentation.Views;
using TEMImage.Features.License.Settings;
using TEMImage.Features.Startup.Domain.Interfaces;
using TEMImage.Features.Startup.Domain.UseCases.Implementations;
using TEMImage.Features.Startup.Domain.UseCases.Interfaces;
using TEMImage.Features.Startup.Service;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Settings;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Services.ApplicationVersion;
using TEMImage.Shared.Services.AvaloniaServices;
using TEMImage.Shared.Services.Interfaces;

namespace TEMImage.Tests.License;

/// <summary>
/// The start's licence check, joined as the program joins it (the licence feature's registration,
/// the start's licence port and use case), against the refusing licence server stand-in.
/// </summary>
public sealed class StartupLicenseTests : IAsyncLifetime
{
    private const string CheckoutRefusal = "This product key is not valid: no license can be checked out with it.";
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "temimage-license-tests", Guid.NewGuid().ToString("N"));
    private WebApplication? _server;

    private async Task<ServiceProvider> StartAsync(Window mainWindow)
    {
        _server = LicenseServerApp.Build(["--port", "0"]);
        await _server.StartAsync();
        var url = _server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IDispatcher, AvaloniaDispatcher>();
        services.AddSingleton<IMessageDialog>(new AvaloniaMessageDialog(() => mainWindow));
        services.AddSingleton<IApplicationVersionProvider, ApplicationVersionProvider>();
        new LicenseFeatureRegistration().RegisterFeature(services);
        // The licence settings as the settings service hands them out: a live view over their JSON.
        var settings = new Setting<LicenseSettings>(null!, JsonSerializer.SerializeToNode(new LicenseSettings())!, "License");
        services.AddSingleton<ISetting<LicenseSettings>>(settings);
        services.AddSingleton<ISettingReader<LicenseSettings>>(settings);
        // The program's adapter, with the stand-in's address and a storage folder of the test's own.
        services.AddSingleton<ILicenseApi>(sp => new LicenseAdapter(
            sp.GetRequiredService<ISettingReader<LicenseSettings>>(),
            sp.GetRequiredService<ILoggerFactory>(),
            sp.GetRequiredService<IApplicationVersionProvider>(),
            new HttpEndPoint(url),
            sp.GetRequiredService<PrefetchedMachineIdentifier>(),
            new StorageManager("TEMImage", _directory)));
        services.AddSingleton<IStartupLicenseInfo, StartupLicenseClient>();
        services.AddTransient<IEnsureStartupLicenseUseCase, EnsureStartupLicenseUseCase>();
        return services.BuildServiceProvider();
    }

    private static async Task<T> WaitForAsync<T>(Func<T?> find) where T : class
    {
        for (var waited = 0; waited < 10_000; waited += 20)
        {
            if (find() is { } found)
                return found;
            await Task.Delay(20);
        }

        throw new TimeoutException($"No {typeof(T).Name} appeared.");
    }

    /// <summary>
    /// Runs the start's licence check with no licence on the computer and waits for the licence
    /// dialog it opens over the main window.
    /// </summary>
    private async Task<(ServiceProvider Provider, Task<bool> Start, LicenseDialogView Dialog)> StartWithoutLicenceAsync()
    {
        var mainWindow = new Window();
        ((ClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).MainWindow = mainWindow;
        mainWindow.Show();
        var provider = await StartAsync(mainWindow);

        var start = provider.GetRequiredService<IEnsureStartupLicenseUseCase>().ExecuteAsync();
        var dialog = await WaitForAsync(() => mainWindow.OwnedWindows.OfType<LicenseDialogView>().FirstOrDefault());
        return (provider, start, dialog);
    }

    /// <summary>
    /// A key typed into the licence dialog is refused by the server at checkout; the dialog shows
    /// the server's words, keeps the key in the settings, and the start has not gone on.
    /// </summary>
    [AvaloniaFact]
    public async Task Start_without_a_licence_shows_the_licence_dialog_and_the_servers_refusal_of_a_checkout()
    {
        var (provider, start, dialog) = await StartWithoutLicenceAsync();
        await using var _ = provider;
        var viewModel = Assert.IsType<LicenseDialogViewModel>(dialog.DataContext);

        dialog.GetVisualDescendants().OfType<TextBox>().First().Text = "TEMI-0000-TEST";
        await viewModel.CheckoutCommand.ExecuteAsync(null);

        Assert.Equal(CheckoutRefusal, viewModel.StatusMessage);
        Assert.Contains(dialog.GetVisualDescendants().OfType<TextBlock>(), block => block.Text == CheckoutRefusal);
        Assert.False(viewModel.IsLicenseActive);
        Assert.False(start.IsCompleted);
        Assert.Equal("TEMI-0000-TEST", provider.GetRequiredService<ISettingReader<LicenseSettings>>().Value.ProductKey);
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        if (_server is not null)
            await _server.DisposeAsync();
        if (Directory.Exists(_directory))
            Directory.Delete(_directory, recursive: true);
    }
}
