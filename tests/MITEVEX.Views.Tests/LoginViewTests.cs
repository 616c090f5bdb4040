/*
 * Builds the sign-in flow from the desk's services, shows its login view model in a headless
 * window and checks what the user first sees there: the view model's tagline as text, and the
 * email-entry step visible.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MITEVEX.Engine.Services;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Tests;
using MITEVEX.ViewModels.ViewModels.Authentication;
using MITEVEX.ViewModels.ViewModels.Authentication.Login;
using MITEVEX.Views.Views.Authentication.Login;

namespace MITEVEX.Views.Tests;

public class LoginViewTests
{
    [AvaloniaFact]
    public async Task Login_window_shows_its_view_models_tagline_and_email_step()
    {
        await using var desk = await Desk.StartAsync();
        // As the program opens the sign-in window: login first, registration one step away.
        var authentication = new AuthenticationViewModel(desk.Get<IUserService>(), desk.Get<ISystemService>(), desk.Get<ICredentialsManager>(),
            desk.Get<IAppUpdater>(), desk.Get<IDeviceIdBuilder>(), desk.Get<OnlineMonitor>(), null!, true);
        // Assert.IsType both checks that the flow opens on login and returns that view model
        // typed, so any other starting view fails here.
        var login = Assert.IsType<LoginViewModel>(authentication.CurrentView);
        await login.LoginData.WaitForInitialise;

        var window = new Window { Content = new LoginView { DataContext = login }, Width = 900, Height = 700 };
        window.Show();
        // Runs the queued UI work so bindings and layout settle before the visual tree is read.
        Dispatcher.UIThread.RunJobs();

        Assert.Contains(login.Tagline, window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
        var stage = window.GetVisualDescendants().OfType<ContentControl>().Single(c => c.Content is EnterEmailViewModel);
        Assert.True(stage.IsEffectivelyVisible);
    }
}
