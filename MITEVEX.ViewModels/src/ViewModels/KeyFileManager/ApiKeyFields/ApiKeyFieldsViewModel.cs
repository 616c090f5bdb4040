/*
 * Holds the entries for one exchange API key (account name, key, secret, passphrase and NewTag
 * text), plus flags and watermark texts that say which entry fields apply to that exchange. The
 * static factory picks a subclass by exchange name. The protected constructor fills the flags from
 * the matching exchange details and subscribes to signed-in-user changes on the shared credentials
 * object. FieldsValid is recomputed when AccountName changes, and the builder-code exemption flag
 * is refreshed on the UI dispatcher at construction and on each user change.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields;
using Models = MITEVEX.Models;

public partial class ApiKeyFieldsViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Starts false and is recomputed only by UpdateFieldsValid, so it stays false until an account
    /// name is entered.
    /// </summary>
    [ObservableProperty]
    public partial bool FieldsValid { get; set; }
    
    protected readonly IBranTheBuilder _branTheBuilder;
    [ObservableProperty]
    public partial bool IsUserExemptFromBuilderCodes { get; private set; }

    protected WebService.Models.ExchangeName _exchangeName;
    protected WebService.Models.ExchangeSite _exchangeSite;
    protected Func<IOverlayDialogService> _tryGetDialogService;

    [ObservableProperty] public partial string AccountName { get; set; } = string.Empty;
    [ObservableProperty] public partial string ApiKey { get; set; } = string.Empty;
    [ObservableProperty] public partial string ApiSecret { get; set; } = string.Empty;
    [ObservableProperty] public partial string Passphrase { get; set; } = string.Empty;
    [ObservableProperty] private string _newTag = string.Empty;

    public string AccountNameWatermark { get; set; }
    public bool SupportsTestNet { get; init; }
    public bool UsesPublicKey { get; init; }
    public string PublicKeyWatermark { get; init; }
    public bool UsesPrivateKey { get; init; }
    public string PrivateKeyWatermark { get; init; }
    public bool UsesThirdEntry { get; init; }
    public string ThirdEntryWatermark { get; init; }
    
    public static ApiKeyFieldsViewModel CreateApiKeyFieldsViewModel(
        IBranTheBuilder branTheBuilder,
        WebService.Models.ExchangeName exchangeName,
        WebService.Models.ExchangeSite exchangeSite,
        Func<IOverlayDialogService> tryGetDialogService,
        MITEVEX.Models.Interfaces.IKeyFileManager keyFileManager)
    {
        // None throws; any exchange without its own case, including AllExchanges, gets the base
        // class. Only CustomBalance receives the key file manager.
        return exchangeName switch
        {
            WebService.Models.ExchangeName.None => throw new Exception("Cannot create ApiKeyFieldsViewModel for ExchangeName None"),
            WebService.Models.ExchangeName.HyperLiquid => new HyperLiquidApiKeyFieldsViewModel(branTheBuilder, exchangeName, exchangeSite, tryGetDialogService),
            WebService.Models.ExchangeName.Lighter => new LighterApiKeyFieldsViewModel(branTheBuilder, exchangeName, exchangeSite, tryGetDialogService),
            WebService.Models.ExchangeName.Coinbase => new CoinbaseApiKeyFieldsViewModel(branTheBuilder, exchangeName, exchangeSite, tryGetDialogService),
            WebService.Models.ExchangeName.Zerion => new ZerionApiKeyFieldsViewModel(branTheBuilder, exchangeName, exchangeSite, tryGetDialogService),
            WebService.Models.ExchangeName.CustomBalance => new CustomBalanceApiKeyFieldsViewModel(branTheBuilder, exchangeName, exchangeSite, tryGetDialogService, keyFileManager),
            _ => new ApiKeyFieldsViewModel(branTheBuilder, exchangeName, exchangeSite, tryGetDialogService)
        };
    }

    protected ApiKeyFieldsViewModel(IBranTheBuilder branTheBuilder, WebService.Models.ExchangeName exchangeName, WebService.Models.ExchangeSite exchangeSite, Func<IOverlayDialogService> tryGetDialogService)
    {
        _branTheBuilder = branTheBuilder;
        _exchangeName = exchangeName;
        _exchangeSite = exchangeSite;
        _tryGetDialogService = tryGetDialogService;

        // If no details match, exchangeDetail is null and the fallbacks below apply: no test net,
        // the labels "API Key" and "Secret", the private key and third entry both shown, and null
        // account-name and third-entry watermarks.
        var exchangeDetail = MITEVEX.Utilities.ExchangeUtils.AllExchangesDetails.FirstOrDefault(x => x.Name == _exchangeName);

        AccountNameWatermark = exchangeDetail?.KeyNameText;
        SupportsTestNet = exchangeDetail?.HasTestNet ?? false;
        // Decided by exchange name alone, not by the details: CustomBalance is the one exchange
        // with no public key field.
        UsesPublicKey = _exchangeName != WebService.Models.ExchangeName.CustomBalance;
        PublicKeyWatermark = exchangeDetail?.PublicKeyName ?? "API Key";
        UsesPrivateKey = exchangeDetail?.UsesPrivateKey ?? true;
        PrivateKeyWatermark = exchangeDetail?.PrivateKeyName ?? "Secret";
        UsesThirdEntry = exchangeDetail?.UsesThirdEntry ?? true;
        ThirdEntryWatermark = exchangeDetail?.ThirdEntryText;
        
        UpdateIsUserExemptFromBuilderCodes();

        
        ((Models.Interfaces.IBillingCredentials)Services.DesktopServices.Credentials).OnSignedInUserChanged += Credentials_OnSignedInUserChanged;
    }

    protected virtual void UpdateFieldsValid()
    {
        // Example: AccountName "Main" on a regular exchange gives true, while "   ", or an
        // exchange of None or AllExchanges, gives false.
        FieldsValid = !string.IsNullOrWhiteSpace(AccountName)
                      && _exchangeName != WebService.Models.ExchangeName.None
                      && _exchangeName != WebService.Models.ExchangeName.AllExchanges;
    }

    private void Credentials_OnSignedInUserChanged(object sender, EventArgs e)
    {
        UpdateIsUserExemptFromBuilderCodes();
    }

    private void UpdateIsUserExemptFromBuilderCodes()
    {
        // The flag is set later on the dispatcher, not before the constructor returns, so its
        // change notification is raised from the dispatcher whichever thread the user-changed
        // event arrives on.
        Core.ViewModels.Services.Platform.PlatformServices.Dispatcher.Post(() =>
        {
            // A null signed-in user yields false; otherwise the flag is true only when the user's
            // permissions contain ExemptFromBuilderCodes.
            IsUserExemptFromBuilderCodes = ((Models.Interfaces.IBillingCredentials)Services.DesktopServices.Credentials).SignedInUser?.Permissions.Contains(WebService.Models.Permission.ExemptFromBuilderCodes) ?? false;
        });
    }

    /// <summary>
    /// Generated-property hook that runs only after AccountName changes to a different value,
    /// keeping FieldsValid in step with it.
    /// </summary>
    partial void OnAccountNameChanged(string oldValue, string newValue)
    {
        UpdateFieldsValid();
    }

    public virtual void UpdateExchangeDetailObservables(bool supportsTestNet,
        bool usesPublicKey,
        string publicKeyWatermark,
        bool usesPrivateKey,
        string privateKeyWatermark,
        bool usesThirdEntry,
        string thirdEntryWatermark,
        WebService.Models.ExchangeSite exchangeSite)
    {
        _exchangeSite = exchangeSite;
    }

    /// <summary>
    /// Removes the handler added in the constructor; without this, the credentials object keeps a
    /// reference to this view model and keeps invoking the handler after it is discarded.
    /// </summary>
    public virtual void Dispose()
    {
        ((Models.Interfaces.IBillingCredentials)Services.DesktopServices.Credentials).OnSignedInUserChanged -= Credentials_OnSignedInUserChanged;
    }
}
