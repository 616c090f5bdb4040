using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.ViewModels.Settings;

namespace MITEVEX.ViewModels.Settings;

/// <summary>
/// The Telegram Bot page: the bot and its token, the authorized Telegram accounts, the auto-ping
/// metric, privacy, and the quantity and price-distance presets the bot offers. The values live on
/// the settings dialog's SettingsViewModel, which saves them.
/// </summary>
public sealed class SettingsTelegramBotViewModel : SettingsPageViewModel
{
    public SettingsTelegramBotViewModel(SettingsViewModel settings)
        : base(settings,
        [
            ("TelegramIsEnabled", "TelegramBotEnabled"), ("TelegramBotToken", "TelegramBotToken"),
            ("TelegramSelectedAutoPingOption", "AutoPingMetric"), ("TelegramPrivacyMode", "TelegramPrivacyMode"),
            ("TelegramTradeQuickFillAddsToCurrentValue", "TelegramIncrementOnQuickFill"),
            ("TelegramQuantityPreset1", "TelegramQuantityPreset1"), ("TelegramQuantityPreset2", "TelegramQuantityPreset2"),
            ("TelegramQuantityPreset3", "TelegramQuantityPreset3"), ("TelegramQuantityPreset4", "TelegramQuantityPreset4"),
            ("TelegramPriceDistancePreset1", "TelegramPriceDistance1"), ("TelegramPriceDistancePreset2", "TelegramPriceDistance2"),
            ("TelegramPriceDistancePreset3", "TelegramPriceDistance3"), ("SelectedUserCurrency", "UserCurrency"),
        ])
    {
        Settings.TelegramAuthorizedUsers.CollectionChanged += OnAuthorizedUsersChanged;
        RefreshAuthorizedAccounts();
    }

    public bool TelegramBotEnabled
    {
        get => Settings.TelegramIsEnabled;
        set => Settings.TelegramIsEnabled = value;
    }

    public string TelegramBotToken
    {
        get => Settings.TelegramBotToken;
        set => Settings.TelegramBotToken = value;
    }

    public PingMetric AutoPingMetric
    {
        get => Settings.TelegramSelectedAutoPingOption;
        set => Settings.TelegramSelectedAutoPingOption = value;
    }

    public bool TelegramPrivacyMode
    {
        get => Settings.TelegramPrivacyMode;
        set => Settings.TelegramPrivacyMode = value;
    }

    public bool TelegramIncrementOnQuickFill
    {
        get => Settings.TelegramTradeQuickFillAddsToCurrentValue;
        set => Settings.TelegramTradeQuickFillAddsToCurrentValue = value;
    }

    public decimal TelegramQuantityPreset1 { get => Settings.TelegramQuantityPreset1; set => Settings.TelegramQuantityPreset1 = value; }
    public decimal TelegramQuantityPreset2 { get => Settings.TelegramQuantityPreset2; set => Settings.TelegramQuantityPreset2 = value; }
    public decimal TelegramQuantityPreset3 { get => Settings.TelegramQuantityPreset3; set => Settings.TelegramQuantityPreset3 = value; }
    public decimal TelegramQuantityPreset4 { get => Settings.TelegramQuantityPreset4; set => Settings.TelegramQuantityPreset4 = value; }
    public decimal TelegramPriceDistance1 { get => Settings.TelegramPriceDistancePreset1; set => Settings.TelegramPriceDistancePreset1 = value; }
    public decimal TelegramPriceDistance2 { get => Settings.TelegramPriceDistancePreset2; set => Settings.TelegramPriceDistancePreset2 = value; }
    public decimal TelegramPriceDistance3 { get => Settings.TelegramPriceDistancePreset3; set => Settings.TelegramPriceDistancePreset3 = value; }

    public string UserCurrency => Settings.SelectedUserCurrency;

    /// <summary>
    /// One row per Telegram user the bot has seen; ticking a row authorizes that user at the next
    /// save.
    /// </summary>
    public ObservableCollection<TelegramAuthorizedAccountViewModel> AuthorizedAccounts { get; } = [];

    public ICommand AuthorizeTelegramAccountCommand => Settings.AuthorizeTelegramBotCommand;

    public ICommand SetAutoPingMetricCommand => Settings.SetTelegramPingOptionCommand;

    private void OnAuthorizedUsersChanged(object? sender, NotifyCollectionChangedEventArgs e) => RefreshAuthorizedAccounts();

    private void RefreshAuthorizedAccounts()
    {
        AuthorizedAccounts.Clear();
        foreach (var user in Settings.TelegramAuthorizedUsers)
        {
            AuthorizedAccounts.Add(new TelegramAuthorizedAccountViewModel(user));
        }
    }

    public override void Dispose()
    {
        Settings.TelegramAuthorizedUsers.CollectionChanged -= OnAuthorizedUsersChanged;
        base.Dispose();
    }
}

/// <summary>
/// A Telegram user in the bot page's list: the name shown, and whether the user is authorized.
/// </summary>
public sealed partial class TelegramAuthorizedAccountViewModel : ObservableObject
{
    private readonly SelectableTelegramUser _user;

    public TelegramAuthorizedAccountViewModel(SelectableTelegramUser user)
    {
        _user = user;
    }

    public string Name => _user.FullName;

    public bool IsAuthorized
    {
        get => _user.IsChecked;
        set
        {
            if (_user.IsChecked != value)
            {
                _user.IsChecked = value;
                OnPropertyChanged();
            }
        }
    }
}
