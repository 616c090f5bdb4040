/*
 * Asks the signed-in user to sign in again. It resolves its services from the default Ioc
 * container and checks through the user service that the signed-in account still exists. Then, on
 * the UI thread, it builds a login view model prefilled with the email and OTP type. It wraps that
 * in a session-expired view model and shows it as a dialog that cannot be closed. Failures in
 * either stage are logged, not thrown to the caller.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Authentication;
using MITEVEX.ViewModels.ViewModels.Authentication.Login;
using System.Threading;

namespace BriveZa;

public class ReAuthenticationService : IReAuthenticationService
{
    public async Task RequestReAuthentication()
    {
        try
        {
            var creds = Ioc.Default.GetRequiredService<ICredentialsManager>();
            // With no signed-in user there is no email to check, so this throws straight into the
            // outer catch, where it is only logged.
            if (creds.SignedInUser == null)
            {
                throw new Exception("Not signed in");
            }

            var userService = Ioc.Default.GetRequiredService<IUserService>();
            var systemService = Ioc.Default.GetRequiredService<ISystemService>();
            var appUpdater = Ioc.Default.GetRequiredService<IAppUpdater>();
            var deviceIdBuilder = Ioc.Default.GetRequiredService<MITEVEX.Utilities.IDeviceIdBuilder>();
            var onlineMonitor = Ioc.Default.GetRequiredService<OnlineMonitor>();

            var user = await userService.UserExists(creds.SignedInUser.Email);
            if (user == null)
            {
                throw new Exception("User does not exist");
            }



            // The dialog is built and shown on the UI thread, and this await lasts until the
            // ShowDialog call inside the callback finishes.
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                try
                {
                    var login = new LoginDataViewModel(systemService, appUpdater, userService, onlineMonitor);
                    login.Email = creds.SignedInUser.Email;
                    login.OTPType = user.OTPType;

                    // The view model gets the token source and the dialog config gets its token,
                    // so both are tied to the same cancellation.
                    var cts = new CancellationTokenSource();
                    var vm = new SessionExpiredViewModel(login, userService, deviceIdBuilder, creds, cts);


                    var dialog = new WindowDialogConfig
                    {
                        Content = vm,
                        CancellationToken = cts.Token,
                        CanClose = false,
                        InitialSize = new DialogSize(325, 470)
                    };

                    await DesktopServices.WindowDialogService.ShowDialog(dialog);
                }
                catch (Exception ex)
                {
                    await GlobalServices.Logger.Error(ex, "RequestReAuthentication");
                }
            });


        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error(ex, "RequestReAuthentication");

        }
    }
}
