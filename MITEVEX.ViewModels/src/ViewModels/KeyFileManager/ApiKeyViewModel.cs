/*
 * Backs a dialog for creating, viewing or editing one exchange API key. It holds an ApiKeyFullDTO
 * model and shows its values through observable properties and an exchange-specific
 * ApiKeyFieldsViewModel, then copies them back before a test or a save. The constructor builds the
 * fields for the chosen exchange and fills them from the model. It then wires reactive
 * subscriptions that mirror field validity, reset the test result when credentials change, and
 * refresh exchange details when the exchange or site changes. Validate copies the UI state into
 * the model, asks the key file manager to test the key and pulls back the metadata the exchange
 * reports. DoYesWork is the dialog's confirm step, and AddToKeyFile or UpdateInKeyFile then
 * persist the model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using MITEVEX.Utilities;
using DynamicData;
using DynamicData.Binding;
using System.Reactive.Disposables;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager;

public partial class ApiKeyViewModel : ViewModelBase, IDisposable, ICanProceedDialog, IDoWorkDialogContent
{
    public bool IsReadOnly { get; init; }
    /// <summary>
    /// Site choices offered to the user; UpdateExchangeDetailObservables forces Main when the
    /// exchange's details say it has no test net.
    /// </summary>
    public ObservableCollection<ExchangeSite> Sites { get; } = [ExchangeSite.Main, ExchangeSite.TestNet];
    private readonly IKeyFileManager _keyFileManager;
    private readonly IExecutionAlgoManager _algoManager;
    private readonly IBranTheBuilder _branTheBuilder;
    private ApiKeyFieldsViewModel? apiKeyFields;

    public ApiKeyFieldsViewModel? ApiKeyFields
    {
        get => apiKeyFields;
        set => SetProperty(ref apiKeyFields, value);
    }

    private readonly ObservableCollection<ApiKeyTagViewModel> _availableTags = [];
    /// <summary>
    /// Exchanges whose instructions link is hidden; UpdateExchangeDetailObservables sets
    /// ShowInstructionsLink to false for any name in this set.
    /// </summary>
    private readonly HashSet<ExchangeName> _exchangesWithoutInstructions = [
        ExchangeName.Templar,
        ExchangeName.CustomBalance,
        ExchangeName.SwarmMurky,
        ExchangeName.SwarmMurkyPyth,
        ExchangeName.SwarmMurkyPythOff,
        ExchangeName.SwarmMurkyOff,
        ExchangeName.SmartAlgos6000,
        ExchangeName.SmartAlgos7000
    ];
    private CancellationTokenSource _editKeyCancellationTokenSource = new();
    private readonly Subject<IxnorenUser?> _signedInUserSubject = new();
    /// <summary>
    /// Collects the subscriptions made in the constructor so Dispose can end them together.
    /// </summary>
    private CompositeDisposable _disposeAll = [];

    /// <summary>
    /// CanProceed is computed from this, so each change also raises CanProceed's change
    /// notification for the dialog.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanProceed))] public partial bool FieldsValid { get; set; }
    [ObservableProperty] public partial ExchangeName ExchangeName { get; set; }
    /// <summary>
    /// Computed, so OnExchangeNameChanged raises its notification by hand.
    /// </summary>
    public bool IsCustomBalance => ExchangeName == ExchangeName.CustomBalance;
    [ObservableProperty] public partial ExchangeSite ExchangeSite { get; set; }
    [ObservableProperty] public partial bool? ShowInstructionsLink { get; private set; }
    [ObservableProperty] private bool? apiKeyIsValid;
    [ObservableProperty] private string tags = string.Empty;
    [ObservableProperty] private string permissions = string.Empty;
    [ObservableProperty] private string validationResult = string.Empty;
    [ObservableProperty] private bool lastLoaded;
    [ObservableProperty] private bool canChangeExchange = true;
    [ObservableProperty] private bool validating;
    [ObservableProperty] private bool canGetPermissionsFromExchange;
    [ObservableProperty] private bool canUserSetEmailFromExchange;
    [ObservableProperty] private string emailAddress = string.Empty;
    [ObservableProperty] private bool canUserSetCreatedFromExchange;
    [ObservableProperty] private DateTime? created;
    [ObservableProperty] private bool canUserSetExpiryFromExchange;
    [ObservableProperty] private DateTime? expiry;
    [ObservableProperty] private bool canUserSetNameFromExchange;
    [ObservableProperty] private string name = string.Empty;
    [ObservableProperty] private string? description;
    [ObservableProperty] private long userId;

    /// <summary>
    /// The fields view model must exist before UpdateFromModel writes into it. The custom-balance
    /// step reads the key UpdateFromModel just loaded.
    /// </summary>
    private ApiKeyViewModel(ApiKeyFullDTO apiKey, IKeyFileManager keyFileManager, IBranTheBuilder branTheBuilder, IExecutionAlgoManager algoManager, ExchangeName exchangeName, bool canChangeExchange)
    {
        _keyFileManager = keyFileManager;
        _algoManager = algoManager;
        _branTheBuilder = branTheBuilder;
        Model = apiKey;
        ExchangeSite = apiKey.Site;
        ExchangeName = exchangeName;
        CanChangeExchange = canChangeExchange;
        // Setting ExchangeName just above can already run OnExchangeNameChanged, which builds a
        // fields view model; that one is disposed and replaced here.
        ApiKeyFields?.Dispose();
        ApiKeyFields = ApiKeyFieldsViewModel.CreateApiKeyFieldsViewModel(_branTheBuilder, ExchangeName, ExchangeSite, TryGetDialogService, keyFileManager);
        UpdateFromModel(Model);
        // For the custom-balance exchange, the key field and Model.Id are kept equal: the loaded
        // Id is reused, or a fresh GUID is used when it is blank, so a new key gets the same GUID
        // in both.
        if (IsCustomBalance)
        {
            if (string.IsNullOrWhiteSpace(ApiKeyFields.ApiKey))
            {
                ApiKeyFields.ApiKey = string.IsNullOrWhiteSpace(Model.Id) ? Guid.NewGuid().ToString() : Model.Id;
            }
            Model.Id = ApiKeyFields.ApiKey;
        }

        AvailableTags = new ReadOnlyObservableCollection<ApiKeyTagViewModel>(_availableTags);
        // Rebuilds Tags as the selected tags joined by "|", for example "spot|main". Because of
        // DistinctUntilChanged, it reruns only when the number of tags changes, such as an insert
        // or a reload, and not when Selected is toggled.
        AvailableTags.ToObservableChangeSet()
            .Select(_ => AvailableTags.Count)
            .DistinctUntilChanged()
            .Do(_ => Tags = string.Join("|", AvailableTags.Where(x => x.Selected).Select(x => x.Tag)))
            .Subscribe();

        // Keeps FieldsValid equal to the fields' own validity, which in turn drives CanProceed.
        this.WhenAnyValue(x => x.ApiKeyFields!.FieldsValid).BindTo(this, x => x.FieldsValid).DisposeWith(_disposeAll);

        // Skip(1) drops the value emitted on subscription, so an existing key keeps its loaded
        // Valid state. Only later edits to key, secret or passphrase clear the test result.
        this.WhenAnyValue(x => x.ApiKeyFields!.ApiKey, x => x.ApiKeyFields!.ApiSecret, x => x.ApiKeyFields!.Passphrase)
            .Skip(1)
            .Do(_ => ResetValidation())
            .Subscribe()
            .DisposeWith(_disposeAll);

        // Fires once on subscription and again on every exchange or site change, so watermarks and
        // editability always match the current exchange.
        this.WhenAnyValue(x => x.ExchangeName, x => x.ExchangeSite)
            .Do(_ => UpdateExchangeDetailObservables())
            .Subscribe()
            .DisposeWith(_disposeAll);
    }

    /// <summary>
    /// New key for a given exchange; NewKey supplies a fresh UniqueId.
    /// </summary>
    public ApiKeyViewModel(IKeyFileManager keyFileManager, IBranTheBuilder branTheBuilder, IExecutionAlgoManager algoManager, ExchangeName exchangeName, bool canChangeExchange)
        : this(NewKey(), keyFileManager, branTheBuilder, algoManager, exchangeName, canChangeExchange) { }

    /// <summary>
    /// New key defaulting to Binance, with the exchange left changeable.
    /// </summary>
    public ApiKeyViewModel(IKeyFileManager keyFileManager, IBranTheBuilder branTheBuilder, IExecutionAlgoManager algoManager)
        : this(NewKey(), keyFileManager, branTheBuilder, algoManager, ExchangeName.Binance, true) { }

    /// <summary>
    /// A new key has its id from the start: testing its connection makes an exchange for it, which
    /// names the key by that id.
    /// </summary>
    private static ApiKeyFullDTO NewKey() => new() { UniqueId = Guid.NewGuid().ToString("N") };

    /// <summary>
    /// Wraps an existing key with its stored exchange. IsReadOnly is set after the chained
    /// constructor runs and is read later by DoYesWork.
    /// </summary>
    public ApiKeyViewModel(ApiKeyFullDTO apiKey, IKeyFileManager keyFileManager, IBranTheBuilder branTheBuilder, IExecutionAlgoManager executionAlgoManager, bool isReadOnly = false)
        : this(apiKey, keyFileManager, branTheBuilder, executionAlgoManager, apiKey.ExchangeName, true)
    {
        IsReadOnly = isReadOnly;
    }

    /// <summary>
    /// Looks up the exchange's details by name. With no match, the defaults are: no test net, "API
    /// Key" and "Secret" watermarks, and both the private key and the third entry shown. Values are
    /// computed on the calling thread, assigned inside a dispatcher post, and errors are logged
    /// instead of thrown.
    /// </summary>
    private void UpdateExchangeDetailObservables()
    {
        var exchangeDetail = ExchangeUtils.AllExchangesDetails.FirstOrDefault(x => x.Name == ExchangeName);

        var supportsTestNet = exchangeDetail?.HasTestNet ?? false;
        var publicKeyWatermark = exchangeDetail?.PublicKeyName ?? "API Key";
        var usesPrivateKey = exchangeDetail?.UsesPrivateKey ?? true;
        var privateKeyWatermark = exchangeDetail?.PrivateKeyName ?? "Secret";
        var usesThirdEntry = exchangeDetail?.UsesThirdEntry ?? true;
        string? thirdEntryWatermark = exchangeDetail?.ThirdEntryText;
        var showInstructionsLink = !_exchangesWithoutInstructions.Contains(ExchangeName);

        PlatformServices.Dispatcher.Post(() =>
        {
            try
            {
                ShowInstructionsLink = showInstructionsLink;
                // A missing detail makes the comparison false, so the site is kept. Switching to
                // Main re-fires the exchange/site subscription, but that second pass finds Main
                // already set and changes nothing.
                ExchangeSite = exchangeDetail?.HasTestNet == false ? ExchangeSite.Main : ExchangeSite;
                ApiKeyFields!.UpdateExchangeDetailObservables(supportsTestNet, ExchangeName != ExchangeName.CustomBalance, publicKeyWatermark, usesPrivateKey, privateKeyWatermark, usesThirdEntry, thirdEntryWatermark, ExchangeSite);
                // The user may enter each of these only when the exchange cannot report it. A
                // missing detail leaves all four editable.
                CanUserSetEmailFromExchange = exchangeDetail?.CanGetEmailFromServer != true;
                CanUserSetCreatedFromExchange = exchangeDetail?.CanGetCreatedFromServer != true;
                CanUserSetExpiryFromExchange = exchangeDetail?.CanGetExpiryFromServer != true;
                CanUserSetNameFromExchange = exchangeDetail?.CanGetKeyNameFromServer != true;
            }
            catch (Exception ex)
            {
                GlobalServices.Logger.Error_UI(ex, nameof(UpdateExchangeDetailObservables));
            }
        });
    }

    /// <summary>
    /// Replaces the fields view model with one for the new exchange, so values typed for the
    /// previous exchange are not carried over.
    /// </summary>
    partial void OnExchangeNameChanged(ExchangeName oldValue, ExchangeName newValue)
    {
        OnPropertyChanged(nameof(IsCustomBalance));
        ApiKeyFields?.Dispose();
        if (_keyFileManager == null)
        {
            return;
        }
        ApiKeyFields = ApiKeyFieldsViewModel.CreateApiKeyFieldsViewModel(_branTheBuilder, newValue, ExchangeSite, TryGetDialogService, _keyFileManager);
        // A new HyperLiquid fields view model starts with a fixed one-entry dex list;
        // UpdateFromModel can later replace it.
        if (ApiKeyFields is HyperLiquidApiKeyFieldsViewModel hyperLiquidApiKeyFieldsViewModel)
        {
            hyperLiquidApiKeyFieldsViewModel.UpdateSelectedDexes(new List<string> { "xyz" });
        }
        // Only a switch into CustomBalance from another exchange generates a GUID key; the user
        // has no key to enter for it.
        if (oldValue != ExchangeName.CustomBalance && newValue == ExchangeName.CustomBalance)
        {
            ApiKeyFields.ApiKey = Guid.NewGuid().ToString();
        }
        // Any earlier test result belonged to the previous exchange.
        ResetValidation();
    }

    [RelayCommand] private void SetExchangeSite(ExchangeSite site) => ExchangeSite = site;

    /// <summary>
    /// Ignores blank input. A tag with exactly the same text is reselected instead of duplicated,
    /// and a new tag goes to the front already selected. The input box is cleared in both cases.
    /// </summary>
    [RelayCommand] private Task AddNewTag()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(ApiKeyFields!.NewTag))
            {
                return Task.CompletedTask;
            }
            var existingTag = _availableTags.FirstOrDefault(x => x.Tag == ApiKeyFields!.NewTag);
            if (existingTag != null)
            {
                existingTag.Selected = true;
            }
            else
            {
                _availableTags.Insert(0, new ApiKeyTagViewModel(ApiKeyFields.NewTag, true));
            }
            ApiKeyFields.NewTag = "";
            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            return GlobalServices.Logger.Error_UI(ex, nameof(AddNewTag));
        }
    }

    /// <summary>
    /// Steps run in this order: reset the result, copy the UI into Model, run local checks, then
    /// run the remote test. The first local check that fails (exchange, then account name, then
    /// key) sets the message and false without contacting the exchange.
    /// </summary>
    [RelayCommand]
    public async Task Validate()
    {
        try
        {
            ResetValidation();
            ValidationResult = "Testing connection...";
            UpdateModel();
            var shouldCancel = false;
            if (ExchangeName == ExchangeName.NotSelected)
            {
                shouldCancel = true;
                ValidationResult = "No exchange selected";
            }
            else if (string.IsNullOrWhiteSpace(ApiKeyFields!.AccountName))
            {
                shouldCancel = true;
                ValidationResult = "Account name missing";
            }
            else if (string.IsNullOrWhiteSpace(ApiKeyFields!.ApiKey))
            {
                shouldCancel = true;
                ValidationResult = ApiKeyFields!.PublicKeyWatermark + " missing";
            }
            if (shouldCancel)
            {
                ApiKeyIsValid = false;
                return;
            }
            // Fields returned by the exchange overwrite only values it actually supplied. A
            // default Created, null strings and a zero UserID keep what was already shown. They
            // reach Model only on the next UpdateModel.
            if (Model != null && _keyFileManager != null)
            {
                SWApiKeyValidationResultInfo testKey;
                try
                {
                    // Builder-code signing is required unless the fields mark the user as exempt.
                    testKey = await _keyFileManager.ValidateApiKey(Model, new ValidationParameters
                    {
                        IsRequiredToSignBuilderCodes = !ApiKeyFields.IsUserExemptFromBuilderCodes
                    });
                }
                catch (Exception ex)
                {
                    // A thrown test becomes a failed result, showing its message or a generic text
                    // when the message is blank.
                    ApiKeyIsValid = false;
                    ValidationResult = string.IsNullOrWhiteSpace(ex.Message) ? "Connection Unsuccessful" : ex.Message;
                    return;
                }
                if (testKey.Created != default)
                {
                    Created = testKey.Created;
                }
                if (testKey.Expiry != null)
                {
                    Expiry = testKey.Expiry;
                }
                if (testKey.EmailAddress != null)
                {
                    EmailAddress = testKey.EmailAddress;
                }
                if (testKey.Name != null)
                {
                    Name = testKey.Name;
                }
                if (testKey.Permissions != null)
                {
                    Permissions = testKey.Permissions;
                }
                if (testKey.UserID != 0)
                {
                    UserId = testKey.UserID;
                }
                ApiKeyIsValid = testKey.Valid;
                if (ApiKeyIsValid == true)
                {
                    ValidationResult = "Connection Successful";
                }
                else
                {
                    // A failed test shows the exchange's error, or a generic text when it gave
                    // none.
                    ValidationResult = string.IsNullOrWhiteSpace(testKey.Error) ? "Connection Unsuccessful" : testKey.Error;
                }
            }
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(Validate));
        }
    }

    /// <summary>
    /// Opens a help page through the shell. Its address is built from the lowercased exchange name,
    /// with "an" instead of "a" for Bitfinex and an extra anchor for Hyperliquid. Failures are
    /// logged.
    /// </summary>
    [RelayCommand]
    private void HowDoIAddAnApiKey()
    {
        try
        {
            var letterUsed = "a";
            if (ExchangeName.Equals(ExchangeName.Bitfinex))
            {
                letterUsed = "an";
            }
            var urlTrailer = string.Empty;
            if (ExchangeName.Equals(ExchangeName.Hyperliquid))
            {
                urlTrailer = "#approve-integrator";
            }
            var processStartInfo = new ProcessStartInfo
            {
                FileName = $"https://docs.example/getting-started/creating-exchange-api-keys/creating-{letterUsed}-{ExchangeName.ToString().ToLower()}-api-key" + urlTrailer,
                UseShellExecute = true
            };
            Process.Start(processStartInfo);
        }
        catch (Exception ex)
        {
            GlobalServices.Logger.Error_UI(ex, nameof(HowDoIAddAnApiKey));
        }
    }

    public ApiKeyFullDTO Model { get; private set; }
    public List<ExchangeName>? TradableExchanges { get; private set; }
    public ReadOnlyObservableCollection<ApiKeyTagViewModel> AvailableTags { get; }
    /// <summary>
    /// The dialog may proceed once the exchange-specific fields report themselves valid; the test
    /// result plays no part.
    /// </summary>
    public bool CanProceed => FieldsValid;

    /// <summary>
    /// Text left in the new-tag box is first added as a selected tag, so a typed but unadded tag is
    /// still saved. Every editable value is then copied into Model. Groups are deduplicated, and
    /// exchanges other than HyperLiquid get an empty SupportedDexes list.
    /// </summary>
    public void UpdateModel()
    {
        if (Model == null)
        {
            return;
        }
        if (!string.IsNullOrWhiteSpace(ApiKeyFields!.NewTag) && _availableTags.All(x => x.Tag != ApiKeyFields!.NewTag))
        {
            _availableTags.Insert(0, new ApiKeyTagViewModel(ApiKeyFields!.NewTag, true));
            ApiKeyFields!.NewTag = "";
        }
        Model.ExchangeName = ExchangeName;
        Model.Site = ExchangeSite;
        Model.AccountName = ApiKeyFields!.AccountName;
        Model.Id = ApiKeyFields!.ApiKey;
        Model.Secret = ApiKeyFields!.ApiSecret;
        Model.ThirdEntry = ApiKeyFields!.Passphrase;
        Model.Valid = ApiKeyIsValid;
        Model.ValidationError = ValidationResult;
        Model.Groups = AvailableTags.Where(x => x.Selected).Select(x => x.Tag).Distinct().ToList();
        Model.Description = Description;
        Model.Permissions = Permissions;
        Model.Created = Created;
        Model.Expiry = Expiry;
        Model.Email = EmailAddress;
        Model.Name = Name;
        Model.Permissions = Permissions;
        Model.UserID = UserId;
        if (ApiKeyFields is HyperLiquidApiKeyFieldsViewModel hyperLiquidApiKeyFieldsViewModel)
        {
            Model.SupportedDexes = hyperLiquidApiKeyFieldsViewModel.GetSupportedDexes();
        }
        else
        {
            Model.SupportedDexes = new();
        }
    }

    /// <summary>
    /// Does nothing unless both the credentials service and the key file manager exist. The tag
    /// list is rebuilt from every tag the key file manager knows, each marked selected when the
    /// model's Groups contains it.
    /// </summary>
    public void UpdateFromModel(ApiKeyFullDTO model)
    {
        if (DesktopServices.Credentials != null && _keyFileManager != null)
        {
            ApiKeyFields!.AccountName = model.AccountName;
            ApiKeyFields!.ApiKey = model.Id;
            ApiKeyFields!.ApiSecret = model.Secret;
            ApiKeyFields!.Passphrase = model.ThirdEntry;
            ApiKeyIsValid = model.Valid;
            EmailAddress = model.Email;
            Description = model.Description;
            Created = model.Created;
            Expiry = model.Expiry;
            Name = model.Name;
            Permissions = model.Permissions;
            // A missing UserID is shown as 0, which Validate also treats as "not supplied".
            UserId = model.UserID ?? 0;
            LastLoaded = model.LastLoaded;
            _availableTags.Clear();
            foreach (var tag in _keyFileManager.GetAvailableTags())
            {
                _availableTags.Add(new ApiKeyTagViewModel(tag, model.Groups.Contains(tag)));
            }

            // Sorted by the enum names' text, not by their numeric values.
            TradableExchanges = DesktopServices.Credentials.GetPermissionedCateredForExchanges().OrderBy(x => x.ToString()).ToList();
            if (ApiKeyFields is HyperLiquidApiKeyFieldsViewModel hyperLiquidApiKeyFieldsViewModel)
            {
                // A model with no stored dexes falls back to the same one-entry default used on an
                // exchange switch.
                hyperLiquidApiKeyFieldsViewModel.UpdateSelectedDexes(model.SupportedDexes ?? new List<string> { "xyz" });
            }
            if (ApiKeyFields is CustomBalanceApiKeyFieldsViewModel customBalanceApiKeyFieldsViewModel)
            {
                // Custom balances are keyed by the model's UniqueId, not by its Id.
                customBalanceApiKeyFieldsViewModel.LoadBalances(model.UniqueId);
            }
        }
    }

    /// <summary>
    /// Returns null when there is no manager or model. Balances are saved only after AddKey returns
    /// a key, and they are stored under that returned key's UniqueId.
    /// </summary>
    public async Task<ApiKeyFullDTO?> AddToKeyFile()
    {
        if (_keyFileManager == null || Model == null)
        {
            return null;
        }
        UpdateModel();
        var savedKey = await _keyFileManager.AddKey(Model);
        if (savedKey != null && ApiKeyFields is CustomBalanceApiKeyFieldsViewModel customBalanceApiKeyFieldsViewModel)
        {
            await _keyFileManager.SaveCustomBalances(savedKey.UniqueId, customBalanceApiKeyFieldsViewModel.GetBalances());
        }
        return savedKey;
    }

    /// <summary>
    /// For custom-balance keys, saves the balances and then refreshes the live exchange for this
    /// UniqueId, if one exists and supports custom balances, so it sees the new values.
    /// </summary>
    public async Task UpdateInKeyFile()
    {
        if (_keyFileManager == null || Model == null)
        {
            return;
        }
        UpdateModel();
        await _keyFileManager.UpdateKey(Model);
        if (ApiKeyFields is CustomBalanceApiKeyFieldsViewModel customBalanceApiKeyFieldsViewModel)
        {
            await _keyFileManager.SaveCustomBalances(Model.UniqueId, customBalanceApiKeyFieldsViewModel.GetBalances());
            if (DesktopServices.Subway.TryGetSWExchange(Model.UniqueId, out var exchangeBase))
            {
                if (exchangeBase is ICustomBalanceSWExchange customBalanceSWExchange)
                {
                    await customBalanceSWExchange.RefreshCustomBalances();
                }
            }
        }
    }

    /// <summary>
    /// Null means "not yet tested", which DoYesWork treats as needing a test before saving.
    /// </summary>
    private void ResetValidation()
    {
        ApiKeyIsValid = null;
        ValidationResult = "Test connection to ensure key details are entered correctly";
    }

    /// <summary>
    /// Passed as a delegate to the fields factory, so the dialog service is looked up only when the
    /// fields need it.
    /// </summary>
    private IOverlayDialogService? TryGetDialogService()
    {
        var overlayDialogService = GetService<IOverlayDialogService>();
        if (overlayDialogService != null)
        {
            return overlayDialogService;
        }
        return null;
    }

    /// <summary>
    /// Read-only dialogs confirm at once, and without a dialog service the result is No. A test
    /// runs when the key is untested, or always for custom balance, behind a loading overlay. A
    /// valid key returns Yes. Otherwise the user is asked and Yes comes back only when the prompt
    /// returns Yes. For example, a key already tested false is not retested and goes straight to
    /// the prompt.
    /// </summary>
    public async Task<DialogResult> DoYesWork()
    {
        if (IsReadOnly)
        {
            return DialogResult.Yes;
        }
        var dialogService = GetService<IOverlayDialogService>();
        if (dialogService == null)
        {
            return DialogResult.No;
        }
        if (ApiKeyIsValid == null || IsCustomBalance)
        {
            var loading = LoadingDialogViewModel.ShowLoading(dialogService, "Testing Connection");
            await Validate();
            await loading.Hide();
        }

        if (ApiKeyIsValid.HasValue)
        {
            if (ApiKeyIsValid.Value)
            {
                return DialogResult.Yes;
            }
        }
        var result2 = await dialogService.ShowMessage("API Key Connection Failed", "The API Key could not connect to the exchange. Are you sure you would like to save this key?", "Save", "", "Don't Save");
        if (result2 == DialogResult.Yes)
        {
            return DialogResult.Yes;
        }
        return DialogResult.No;
    }

    /// <summary>
    /// Disposes the current fields view model and the subscriptions collected in the constructor.
    /// </summary>
    public void Dispose()
    {
        ApiKeyFields?.Dispose();
        _disposeAll.Dispose();
    }
}
