using System.Collections.ObjectModel;
using System.Windows.Input;
using MITEVEX.Models.Enums;
using MITEVEX.ViewModels.ViewModels.Settings;
using MITEVEX.ViewModels.ViewModels.Trading;

namespace MITEVEX.ViewModels.Settings;

/// <summary>
/// The Trade Confirmations page: which actions ask before they go ahead. The values live on the settings dialog's SettingsViewModel, which saves them;
/// this page reads and writes them there under the names its view binds.
/// </summary>
public sealed class SettingsTradeConfirmationsViewModel : SettingsPageViewModel
{
    public SettingsTradeConfirmationsViewModel(SettingsViewModel settings)
        : base(settings, [("ConfirmOrderPlacement", "ConfirmOrderPlacement"), ("ConfirmAlgoCreation", "ConfirmAlgoCreation"), ("ConfirmCloseAtMarket", "ConfirmCloseAtMarket"), ("ConfirmQuickTrade", "ConfirmQuickTrade"), ("ConfirmOrderCancellation", "ConfirmOrderCancellation"), ("ConfirmOrderAmendment", "ConfirmOrderAmendment")])
    {
    }

    public bool ConfirmOrderPlacement
    {
        get => Settings.ConfirmOrderPlacement;
        set => Settings.ConfirmOrderPlacement = value;
    }

    public bool ConfirmAlgoCreation
    {
        get => Settings.ConfirmAlgoCreation;
        set => Settings.ConfirmAlgoCreation = value;
    }

    public bool ConfirmCloseAtMarket
    {
        get => Settings.ConfirmCloseAtMarket;
        set => Settings.ConfirmCloseAtMarket = value;
    }

    public bool ConfirmQuickTrade
    {
        get => Settings.ConfirmQuickTrade;
        set => Settings.ConfirmQuickTrade = value;
    }

    public bool ConfirmOrderCancellation
    {
        get => Settings.ConfirmOrderCancellation;
        set => Settings.ConfirmOrderCancellation = value;
    }

    public bool ConfirmOrderAmendment
    {
        get => Settings.ConfirmOrderAmendment;
        set => Settings.ConfirmOrderAmendment = value;
    }
}
