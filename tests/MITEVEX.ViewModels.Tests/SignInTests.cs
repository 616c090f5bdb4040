/*
 * Drives the authentication view model the way a user would, using services from a Desk started in
 * each test, and checks the result in the desk's SignInState, the credentials and the dialogs the
 * desk recorded. Each test builds the window with Window and awaits LoginScreen so the login data
 * is ready. It then scripts dialog answers through desk.Dialogs.Answer before entering an address
 * and code with EnterEmailAndCode. Successful sign-ins are awaited on a TaskCompletionSource set
 * from AuthenticatedEvent, with a thirty second limit, while failures are awaited on the feedback
 * message. SignInOnce prepares a user whose computer is already named and authorised, so a later
 * test reaches only the step it targets.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Common;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Engine.Services;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.ViewModels.Authentication;
using MITEVEX.ViewModels.ViewModels.Authentication.Login;
using MITEVEX.ViewModels.ViewModels.Authentication.Registration;
using MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP;
using MITEVEX.WebService.Models;
using SignInService;

namespace MITEVEX.ViewModels.Tests;

/// <summary>
/// The sign-in window against the sign-in stand-in, through the engine's user service.
/// </summary>
public class SignInTests
{
    /// <summary>
    /// Builds the window from the desk's services and passes the null argument and allowGuest
    /// straight to the constructor. WaitForInitialise is set to an already completed task so the
    /// window does not wait on it. The dialog service is registered on the first view, through
    /// IServiceTarget, so the dialogs that view opens reach desk.Dialogs, where tests answer and
    /// record them.
    /// </summary>
    private static AuthenticationViewModel Window(Desk desk, bool allowGuest = true)
    {
        var window = new AuthenticationViewModel(desk.Get<IUserService>(), desk.Get<ISystemService>(), desk.Get<ICredentialsManager>(),
            desk.Get<IAppUpdater>(), desk.Get<IDeviceIdBuilder>(), desk.Get<OnlineMonitor>(), null!, allowGuest)
        {
            WaitForInitialise = Task.CompletedTask,
        };
        ((IServiceTarget)window.CurrentView).RegisterService(typeof(IOverlayDialogService), desk.Dialogs);
        return window;
    }

    private static async Task<LoginViewModel> LoginScreen(AuthenticationViewModel window)
    {
        // The window's first view is expected to be the login screen, and the cast throws if it is
        // not.
        var login = (LoginViewModel)window.CurrentView;
        // Awaiting the login data's own initialisation before returning lets callers set the email
        // and run commands on a screen that is ready.
        await login.LoginData.WaitForInitialise;
        return login;
    }

    /// <summary>
    /// Setting Email and running NavigateNextCommand moves the login stage from email entry to code
    /// entry. The IsType check fails the test if the stage went anywhere else. The code comes from
    /// a function that is called only after navigation, so a time-based code is computed as late as
    /// possible.
    /// </summary>
    private static async Task EnterEmailAndCode(LoginViewModel login, string email, Func<string> code)
    {
        login.LoginData.Email = email;
        await ((EnterEmailViewModel)login.LoginStageViewModel).NavigateNextCommand.ExecuteAsync(null);
        var enterCode = Assert.IsType<EnterOTPViewModel>(login.LoginStageViewModel);
        ((EnterAuthenticatorCodeViewModel)enterCode.SelectedEnterOTP).RawAuthenticatorCode = code();
    }

    [Fact]
    public async Task SignInByEmailWithOneTimeCodeNamesAndAuthorisesTheNewComputer()
    {
        // await using disposes the desk when the test ends, whether it passes or fails.
        await using var desk = await Desk.StartAsync();
        // AddAuthenticatorUser returns the authenticator secret, which Desk.CurrentCode turns into
        // the code valid now.
        var secret = desk.AddAuthenticatorUser("ada@example.com");
        var window = Window(desk);
        var signedIn = new TaskCompletionSource();
        window.AuthenticatedEvent += () => signedIn.TrySetResult();
        // The answer function plays the user for each dialog. It names the new computer, then
        // authorises it as the mail's link would, and answers No to any other dialog; the titles
        // check below catches any unexpected dialog.
        desk.Dialogs.Answer = async dialog =>
        {
            switch (dialog.Content)
            {
                case TextInputViewModel name:
                    name.Text = "Ada's desk";
                    return DialogResult.Yes;
                case AuthoriseComputerViewModel:
                    // The user opens the link in the authorisation mail.
                    var computer = desk.SignInState.FindComputer("ada@example.com", ThisDevice(desk))!;
                    var key = Guid.NewGuid();
                    desk.SignInState.SetAuthorisationKey("ada@example.com", computer.ComputerId, key);
                    // The key just set must authorise the computer before the dialog returns Yes.
                    Assert.True(desk.SignInState.AuthoriseWithKey(key));
                    return DialogResult.Yes;
                default:
                    return DialogResult.No;
            }
        };

        var login = await LoginScreen(window);
        await EnterEmailAndCode(login, "ada@example.com", () => Desk.CurrentCode(secret));
        // Fails with a timeout if AuthenticatedEvent has not fired within thirty seconds.
        await signedIn.Task.WaitAsync(TimeSpan.FromSeconds(30));

        // Exactly these two dialogs must have opened, in this order.
        Assert.Equal(["Add New Device", "Authorize New Device"], desk.Dialogs.Titles);
        Assert.Equal("ada@example.com", desk.Get<ICredentials>().SignedInUser!.Email);
        Assert.Equal("Ada's desk", login.LoginData.LoggedInComputer.Name);
        Assert.True(login.LoginData.LoggedInComputer.IsAuthorized);
        Assert.Single(desk.SignInState.SessionsOf("ada@example.com"));
        // The signed-in address is also stored in the engine settings as the last user.
        Assert.Equal("ada@example.com", desk.Get<IEngineSettingsService>().GetEngineSettingsClone().LastLoggedInUserEmail);
    }

    [Fact]
    public async Task AWrongCodeSignsNobodyIn()
    {
        await using var desk = await Desk.StartAsync();
        var secret = desk.AddAuthenticatorUser("ada@example.com");
        var login = await LoginScreen(Window(desk));

        var code = Desk.CurrentCode(secret);
        // The entered code is the current one plus one, wrapped past 999999 and padded to six
        // digits. For example, 123456 becomes 123457 and 999999 becomes 000000, so the code is
        // well formed but differs from the current one.
        await EnterEmailAndCode(login, "ada@example.com", () => ((int.Parse(code) + 1) % 1_000_000).ToString("D6"));
        await Desk.Until(() => login.LoginData.LoginFeedback.Message == "Authentication failed");

        Assert.Null(desk.Get<ICredentials>().SignedInUser);
        // No dialog may open, because the wrong code stops the flow before any computer is named.
        Assert.Empty(desk.Dialogs.Shown);
    }

    [Fact]
    public async Task SyncNowSetsAClockThatIsOutOfStep()
    {
        // syncs counts calls to TrySyncPCTime, and the pre-increment makes each call return true.
        int syncs = 0;
        // A clock out of step, on a computer where the program may set it.
        await using var desk = await Desk.StartAsync(services => services.AddSingleton(Stub<ISystemService>.Create(
            ("IsPCTimeInSync", () => Task.FromResult((false, 5000L))),
            ("CanAdjustPCTime", () => true),
            ("TrySyncPCTime", () => Task.FromResult(++syncs > 0)),
            ("GetCurrentIP", () => Task.FromResult(new IpInfo())))));
        var login = await LoginScreen(Window(desk));
        // As the online monitor reports once it reaches the internet, which a test machine may not.
        typeof(LoginDataViewModel).GetProperty(nameof(LoginDataViewModel.IsOnline))!.SetValue(login.LoginData, true);
        // The ?. allows for feedback that is not yet set while the test waits for the Sync Now
        // action.
        await Desk.Until(() => login.LoginData.LoginFeedback?.ActionText == "Sync Now");

        login.LoginData.LoginFeedback.ActionCommand.Execute(null);
        // Running the action must reach TrySyncPCTime; the test waits until the stub has been
        // called once.
        await Desk.Until(() => syncs == 1);

        // Syncing the clock opens no dialog.
        Assert.Empty(desk.Dialogs.Shown);
    }

    [Fact]
    public async Task AnUpdatedAgreementIsAcceptedBeforeSignIn()
    {
        await using var desk = await Desk.StartAsync();
        var secret = desk.AddAuthenticatorUser("ada@example.com");
        // The computer is already known and authorised; only the agreement has changed.
        await SignInOnce(desk, secret);
        // Clearing AcceptedTermsId leaves the account with no accepted terms, so the current terms
        // must be accepted again.
        desk.SignInState.FindAccount("ada@example.com")!.AcceptedTermsId = null;
        var window = Window(desk);
        var signedIn = new TaskCompletionSource();
        window.AuthenticatedEvent += () => signedIn.TrySetResult();
        // The agreement is the only dialog expected, and it must refuse to proceed until the terms
        // are ticked.
        desk.Dialogs.Answer = dialog =>
        {
            var agreement = Assert.IsType<EndUserServicesAgreementDialogContentViewModel>(dialog.Content);
            Assert.False(agreement.CanProceed);
            agreement.TermsOfServiceAccepted = true;
            Assert.True(agreement.CanProceed);
            return Task.FromResult<DialogResult?>(DialogResult.Yes);
        };

        await EnterEmailAndCode(await LoginScreen(window), "ada@example.com", () => Desk.CurrentCode(secret));
        await signedIn.Task.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(["Updated End User Services Agreement"], desk.Dialogs.Titles);
        // Accepting stores the current terms' id on the account.
        Assert.Equal(SignInState.CurrentTerms.Id, desk.SignInState.FindAccount("ada@example.com")!.AcceptedTermsId);
    }

    [Fact]
    public async Task DecliningTheAgreementSignsNobodyIn()
    {
        await using var desk = await Desk.StartAsync();
        var secret = desk.AddAuthenticatorUser("ada@example.com");
        await SignInOnce(desk, secret);
        // Clears the signed-in user so the window starts with nobody signed in.
        desk.Get<ICredentialsManager>().SetSignedInUser(null!);
        desk.SignInState.FindAccount("ada@example.com")!.AcceptedTermsId = null;
        // Every dialog is cancelled, which here declines the agreement.
        desk.Dialogs.Answer = _ => Task.FromResult<DialogResult?>(DialogResult.Cancel);
        var login = await LoginScreen(Window(desk));

        await EnterEmailAndCode(login, "ada@example.com", () => Desk.CurrentCode(secret));
        await Desk.Until(() => login.LoginData.LoginFeedback.Message == "End User Services Agreement must be acknowledged");

        // Declining leaves the account with no accepted terms.
        Assert.Null(desk.SignInState.FindAccount("ada@example.com")!.AcceptedTermsId);
    }

    [Fact]
    public async Task RegisterAnAccountWithAnAuthenticator()
    {
        await using var desk = await Desk.StartAsync();
        var window = Window(desk);
        var login = await LoginScreen(window);
        login.LoginData.Email = "grace@example.com";
        await ((EnterEmailViewModel)login.LoginStageViewModel).NavigateNextCommand.ExecuteAsync(null);
        // An unknown address gives this feedback, and its action is what opens registration below.
        Assert.Equal("User not found. Please Register.", login.LoginData.LoginFeedback.Message);

        login.LoginData.LoginFeedback.ActionCommand!.Execute(null);
        var registration = Assert.IsType<RegistrationViewModel>(window.CurrentView);
        // Waits until registration has loaded both the terms version and this device before
        // filling in the pages.
        await Desk.Until(() => registration.RegistrationData.TermsOfServiceVersion != null && registration.RegistrationData.CurrentDevice != null);

        var account = Assert.IsType<CreateAccountViewModel>(registration.CurrentPage);
        (account.Email, account.Name, account.Surname) = ("grace@example.com", "Grace", "Hopper");
        Assert.True(account.CanNavigateNext);
        await registration.NavigateNextCommand.ExecuteAsync(null);

        var verify = Assert.IsType<VerifyEmailViewModel>(registration.CurrentPage);
        // The code is read from the user service, and the test waits until the page accepts it.
        verify.VerificationCode = MailedVerificationCode(desk).ToString();
        await Desk.Until(() => verify.CanNavigateNext);
        await registration.NavigateNextCommand.ExecuteAsync(null);

        var provider = Assert.IsType<SelectOTPProviderRegistrationViewModel>(registration.CurrentPage);
        provider.SelectedOTPProvider = OTPType.GoogleAuthenticator;
        await registration.NavigateNextCommand.ExecuteAsync(null);

        var authenticator = Assert.IsType<SetupAuthenticatorRegistrationViewModel>(registration.CurrentPage);
        // The code is computed from the page's OTPKey as an authenticator app would, and
        // IsCodeValid must be true before moving on.
        authenticator.RawOTPToken = AuthenticatorAppCode(authenticator.OTPKey);
        Assert.True(authenticator.IsCodeValid);
        await registration.NavigateNextCommand.ExecuteAsync(null);

        var agreement = Assert.IsType<EndUserServicesAgreementRegistrationViewModel>(registration.CurrentPage);
        agreement.TermsOfServiceAccepted = true;
        Assert.True(agreement.CanNavigateNext);
        await registration.NavigateNextCommand.ExecuteAsync(null);

        // Back on the sign-in screen with the new address filled in.
        Assert.Same(login, window.CurrentView);
        // The window also keeps the address it registered.
        Assert.Equal("grace@example.com", login.LoginData.Email);
        Assert.Equal("grace@example.com", window.SuccessfullRegisteredEmail);
        var exists = desk.SignInState.UserExists("grace@example.com");
        // UserExists must report both that the account exists and that its authentication is
        // configured.
        Assert.True(exists.Exists && exists.AuthenticationConfigured);
        // Accepting the agreement during registration stores the current terms' id on the new
        // account.
        Assert.Equal(SignInState.CurrentTerms.Id, desk.SignInState.FindAccount("grace@example.com")!.AcceptedTermsId);
    }

    [Fact]
    public async Task GuestSignInOnlyOnAPhysicalMachine()
    {
        await using var desk = await Desk.StartAsync();
        var window = Window(desk);
        var signedIn = new TaskCompletionSource();
        window.AuthenticatedEvent += () => signedIn.TrySetResult();
        var login = await LoginScreen(window);
        // Whether this machine counts as physical decides which outcome is expected, so the test
        // passes on either kind.
        var (isPhysical, _, _) = await EnvironmentDetector.DetectAsync();

        ((EnterEmailViewModel)login.LoginStageViewModel).LoginAsGuestCommand.Execute(null);

        if (isPhysical)
        {
            await signedIn.Task.WaitAsync(TimeSpan.FromSeconds(30));
            Assert.True(desk.Get<ICredentials>().SignedInUser!.IsGuest());
        }
        else
        {
            // A virtual machine is refused before the service is asked for a guest account.
            await Desk.Until(() => !login.LoginData.IsLoggingIn && login.LoginData.LoginFeedback is { IsSuccessful: false });
            Assert.Null(desk.Get<ICredentials>().SignedInUser);
            Assert.Empty(desk.SignInState.SessionsOf(""));
        }
    }

    [Fact]
    public async Task AnExpiredSessionIsRenewedWithANewCode()
    {
        await using var desk = await Desk.StartAsync();
        var secret = desk.AddAuthenticatorUser("ada@example.com");
        // SignInOnce gives the user a known, authorised computer, so renewal needs only a code.
        await SignInOnce(desk, secret);
        var loginData = (await LoginScreen(Window(desk))).LoginData;
        loginData.Email = "ada@example.com";
        // The expired-session view model reads the email and the code type from this login data.
        loginData.OTPType = OTPType.GoogleAuthenticator;
        // The source goes to the view model, and its cancellation is taken as the sign that the
        // dialog closed.
        using var closed = new CancellationTokenSource();
        var expired = new SessionExpiredViewModel(loginData, desk.Get<IUserService>(), desk.Get<IDeviceIdBuilder>(), desk.Get<ICredentialsManager>(), closed);

        ((EnterAuthenticatorCodeViewModel)expired.EnterOTPViewModel.SelectedEnterOTP).RawAuthenticatorCode = Desk.CurrentCode(secret);
        await Desk.Until(() => closed.IsCancellationRequested);

        Assert.Equal("Success", expired.LoginFeedback.Message);
        Assert.Equal("ada@example.com", desk.Get<ICredentials>().SignedInUser!.Email);
    }

    /// <summary>
    /// A first sign-in from this computer, naming and authorising it.
    /// </summary>
    private static async Task SignInOnce(Desk desk, string secret)
    {
        var userService = desk.Get<IUserService>();
        var device = ThisDevice(desk);
        // Logs in, adds the computer under a name, then authorises it with a key as the mail link
        // would.
        await userService.Login("ada@example.com", Desk.CurrentCode(secret), device);
        var computer = await userService.AddComputer("ada@example.com", "Ada's desk", device);
        var key = Guid.NewGuid();
        desk.SignInState.SetAuthorisationKey("ada@example.com", computer.ComputerId, key);
        desk.SignInState.AuthoriseWithKey(key);
        // ClearToken drops the web service's token so the next sign-in in the test starts without
        // one.
        desk.Get<SW_WebService>().ClearToken();
    }

    /// <summary>
    /// Blocks on GetDeviceComponents to build this computer's device. The same device is used when
    /// the computer is looked up again.
    /// </summary>
    private static Device ThisDevice(Desk desk) =>
        desk.Get<IDeviceIdBuilder>().GetCurrentDevice(desk.Get<IUserService>().GetDeviceComponents().GetAwaiter().GetResult());

    /// <summary>
    /// The code in the verification mail. The mail goes out through the mail service, which a test
    /// machine cannot reach, so the code is read where the user service keeps it.
    /// </summary>
    private static int MailedVerificationCode(Desk desk) =>
        (int)typeof(UserService).GetField("_verificationCode", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(desk.Get<IUserService>())!;

    /// <summary>
    /// What an authenticator app set up from the QR code shows: the key is plain text, not base32.
    /// </summary>
    private static string AuthenticatorAppCode(string key) =>
        new OtpNet.Totp(System.Text.Encoding.UTF8.GetBytes(key)).ComputeTotp();
}
