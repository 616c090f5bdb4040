using System.Collections.ObjectModel;
using System.Windows.Input;
using MITEVEX.Models.Enums;
using MITEVEX.ViewModels.ViewModels.Settings;
using MITEVEX.ViewModels.ViewModels.Trading;

namespace MITEVEX.ViewModels.Settings;

/// <summary>
/// The General page: the signed-in user, the IP, the user currency, privacy, theme, completed orders, dust and API key expiry. The values live on the settings dialog's SettingsViewModel, which saves them;
/// this page reads and writes them there under the names its view binds.
/// </summary>
public sealed class SettingsGeneralViewModel : SettingsPageViewModel
{
    public SettingsGeneralViewModel(SettingsViewModel settings)
        : base(settings, [("ActiveUser", "ActiveUser"), ("Ip", "IpAddress"), ("IPLocation", "IpCountry"), ("Currencies", "Currencies"), ("SelectedUserCurrency", "SelectedCurrency"), ("PrivacyMode", "PrivacyMode"), ("DarkTheme", "DarkTheme"), ("AcknowledgedOrdersOnCompletion", "RemoveCompletedOrders"), ("HideDust", "HideDust"), ("DustLimit", "HideDustValue"), ("ShowKeyExpiryNotification", "ApiKeyExpiryNotification"), ("KeyExpiryNotificationWithinDays", "ApiKeyExpiryDays")])
    {
    }

    public string ActiveUser => Settings.ActiveUser;

    public string IpAddress => Settings.Ip;

    public string IpCountry => Settings.IPLocation;

    /// <summary>
    /// Null until the currency list has arrived: the list comes after the page is shown, and a
    /// currency picker keeps its selected currency only while it has no list at all.
    /// </summary>
    public List<string>? Currencies => Settings.Currencies.Count == 0 ? null : Settings.Currencies;

    public string SelectedCurrency
    {
        get => Settings.SelectedUserCurrency;
        set => Settings.SelectedUserCurrency = value;
    }

    public bool PrivacyMode
    {
        get => Settings.PrivacyMode;
        set => Settings.PrivacyMode = value;
    }

    public bool DarkTheme
    {
        get => Settings.DarkTheme;
        set => Settings.DarkTheme = value;
    }

    public bool RemoveCompletedOrders
    {
        get => Settings.AcknowledgedOrdersOnCompletion;
        set => Settings.AcknowledgedOrdersOnCompletion = value;
    }

    public bool HideDust
    {
        get => Settings.HideDust;
        set => Settings.HideDust = value;
    }

    public decimal HideDustValue
    {
        get => Settings.DustLimit;
        set => Settings.DustLimit = value;
    }

    public bool ApiKeyExpiryNotification
    {
        get => Settings.ShowKeyExpiryNotification;
        set => Settings.ShowKeyExpiryNotification = value;
    }

    public int ApiKeyExpiryDays
    {
        get => Settings.KeyExpiryNotificationWithinDays;
        set => Settings.KeyExpiryNotificationWithinDays = value;
    }
}
