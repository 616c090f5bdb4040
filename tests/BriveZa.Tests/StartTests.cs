using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.ViewModels.Authentication;
using MITEVEX.ViewModels.ViewModels.Authentication.Login;
using MITEVEX.Views.Authentication;
using MITEVEX.Views.Views.Authentication.Login;
using ReactiveUI.Binding.Builder;
using SignInService;

[assembly: AvaloniaTestApplication(typeof(BriveZa.Tests.StartTests))]

namespace BriveZa.Tests;

public class StartTests
{
    /// <summary>
    /// The program's own services and Avalonia set-up (Program.Initialize, Program.BuildAvaloniaApp)
    /// on the headless platform, pointed at the sign-in stand-in as the README's start command does.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        var signInService = SignInServiceApp.Build(["--port", "0"]);
        signInService.StartAsync().GetAwaiter().GetResult();
        var url = signInService.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

        // As Program.Main does before it builds the services.
        MITEVEX.Engine.Settings.EngineStatics.NodeId = -1;
        RxBindingBuilder.CreateReactiveUIBindingBuilder().WithCoreServices().BuildApp();

        var services = Program.Initialize();
        var settings = services.GetRequiredService<IEngineSettingsService>();
        settings.UpdateTo(settings.GetEngineSettingsClone() with { WebServiceBaseAddress = url });
        return Program.BuildAvaloniaApp(services).UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    [AvaloniaFact]
    public void Start_shows_the_sign_in_window_at_its_login_step()
    {
        // The desktop lifetime the program starts with; the headless session starts none.
        var desktop = new ClassicDesktopStyleApplicationLifetime();
        Application.Current!.ApplicationLifetime = desktop;
        Application.Current.OnFrameworkInitializationCompleted();

        var window = Assert.IsType<AuthenticationWindow>(desktop.MainWindow);
        window.Show();
        Dispatcher.UIThread.RunJobs();

        var authentication = Assert.IsType<AuthenticationViewModel>(window.DataContext);
        Assert.IsType<LoginViewModel>(authentication.CurrentView);
        Assert.Single(window.GetVisualDescendants().OfType<LoginView>());
    }
}
