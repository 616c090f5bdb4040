using System.Windows.Input;
using MITEVEX.ViewModels.ViewModels.PremiumButton;

namespace MITEVEX.ViewModels;

/// <summary>
/// The guest's prompt to register or log in, listing the paid features with their descriptions.
/// It reads them from the premium button, whose commands open the registration or log-in dialog.
/// </summary>
public sealed class GuestRegisterPromptViewModel
{
    private readonly PremiumButtonViewModel _owner;

    public GuestRegisterPromptViewModel(PremiumButtonViewModel owner)
    {
        _owner = owner;
    }

    public string AutomationsToolTip => _owner.AutomationsDesc;
    public string SmartTwapToolTip => _owner.SmartTwapDesc;
    public string AdaptiveChaseToolTip => _owner.AdaptiveChaseDesc;
    public string IcebergToolTip => _owner.IceBergDesc;
    public string WickCatcherToolTip => _owner.WickCatcherDesc;

    public ICommand RegisterCommand => _owner.RegisterCommand;
    public ICommand LogInCommand => _owner.LoginCommand;
}
