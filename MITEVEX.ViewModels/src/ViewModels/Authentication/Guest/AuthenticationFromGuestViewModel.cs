/*
 * Runs sign-in from a guest session and exposes a token that is cancelled once authentication
 * succeeds, so anything waiting with that token can stop.
 */
using MITEVEX.ViewModels.ViewModels.TaskManager;
using MITEVEX.Utilities;
using MITEVEX.Models.Interfaces;
using System.Threading;

namespace MITEVEX.ViewModels.ViewModels.Authentication.Guest;

public class AuthenticationFromGuestViewModel : AuthenticationViewModel
{
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    
    /// <summary>
    /// The token is cancelled only when AuthenticatedEvent fires; if the view model is disposed
    /// first, it never is.
    /// </summary>
    public CancellationToken Token => _cancellationTokenSource.Token;
    
    public AuthenticationFromGuestViewModel(
        IUserService userService,
        ISystemService systemService,
        ICredentialsManager credentialsManager,
        IAppUpdater appUpdater,
        IDeviceIdBuilder deviceIdBuilder, 
        OnlineMonitor onlineMonitor,
        SimpleSystemOverviewViewModel simpleSystemOverviewViewModel) : 
        base(userService, systemService, credentialsManager, appUpdater, deviceIdBuilder, onlineMonitor, simpleSystemOverviewViewModel, false)
    {
        AuthenticatedEvent += Authentication_AuthenticatedEvent;
    }

    private void Authentication_AuthenticatedEvent()
    {
        try
        {
            // The handler detaches itself before cancelling, so a second AuthenticatedEvent does
            // not run it again; any exception is logged, not rethrown.
            AuthenticatedEvent -= Authentication_AuthenticatedEvent;
            _cancellationTokenSource.Cancel();
        }
        catch (global::System.Exception e)
        {
            GlobalServices.Logger.Error_UI(e, nameof(Authentication_AuthenticatedEvent));
        }
    }

    public override void Dispose()
    {
        // This detaches the handler in case authentication never happened, so a disposed instance
        // cannot cancel the token later.
        AuthenticatedEvent -= Authentication_AuthenticatedEvent;
        base.Dispose();
    }
}
