/*
 * Gives a developer tool a command that clears the token held by the injected web service, so
 * token-expiry handling can be exercised on demand.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.ViewModels.ViewModels.DevTools;
using MITEVEX.Engine.Services;

namespace BriveZa.DevTools.ViewModels;

[DevToolName("Web Service Token Expiry Simulation")]
public partial class DevToolsTokenExpirySimulationViewModel : DevToolViewModelBase
{
    private readonly SW_WebService _sw_WebService;

    public DevToolsTokenExpirySimulationViewModel(SW_WebService sw_WebService)
    {
        _sw_WebService = sw_WebService;
    }

    /// <summary>
    /// Generates a bindable ResetTokenCommand.
    /// </summary>
    [RelayCommand]
    private void ResetToken()
    {
        _sw_WebService.ClearToken();
    }
}
