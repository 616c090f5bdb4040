/*
 * Keeps the balances table header's totals and its custom-balance account menu in step with live
 * data. Each change in the balance cache recomputes the BTC and user-currency net asset value
 * totals, and so does each engine settings change; the results are posted to the main thread
 * scheduler. API key changes, sampled every 500 ms and observed on the main thread, rebuild the
 * menu of custom-balance accounts with an "Add New Account" entry at the end. Picking an entry
 * runs the open command, which edits or creates the key in a dialog and loads it if needed.
 * Dispose ends the cache, key and settings subscriptions.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using ReactiveUI;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Common;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DataGrid;
using MITEVEX.ViewModels.ViewModels.KeyFileManager;


namespace MITEVEX.ViewModels.ViewModels.Balances
{
    public partial class BalancesTableHeaderViewModel : ViewModelBase, IDisposable
    {
        private readonly ApiKeyWithExchangeSource _apiKeyWithExchangeSource;
        private readonly global::System.Reactive.Disposables.CompositeDisposable _disposables = new();
        /// <summary>
        /// Read-only view of the balance source cache, read in full by UpdateNavs on each
        /// recompute.
        /// </summary>
        private readonly IObservableCache<SWBalanceDTO, int> _balanceViewModelCache;

        public ObservableCollection<MenuItemViewModel> CustomBalanceAccountMenuItems { get; } = [];

        public BalancesTableHeaderViewModel(ApiKeyWithExchangeSource apiKeyWithExchangeSource,
                                            BalancesDTOSource balanceDTOSource,
                                            HideDustObservableObject<SWBalanceDTO> hideDustObservableObject)
        {
            _apiKeyWithExchangeSource = apiKeyWithExchangeSource;
            _balanceViewModelCache = balanceDTOSource.Cache.AsObservableCache();

            // Each changeset only triggers a recompute over all cached items; the changeset
            // contents themselves are ignored.
            balanceDTOSource.Cache.Connect() // gives a continuous changelog as data occurs
                .Do(_ => UpdateNavs())
                .Subscribe()
                .DisposeWith(_disposables);

            // Sample passes on at most the latest changeset per 500 ms window, and ObserveOn
            // ensures the menu collection is changed on the main thread.
            apiKeyWithExchangeSource.AllApiKeys.Connect()
                .Sample(TimeSpan.FromMilliseconds(500))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(_ => UpdateCustomBalanceAccountMenuItems())
                .Subscribe()
                .DisposeWith(_disposables);
            // Builds the menu once at construction, since the sampled stream only emits after a
            // change arrives.
            UpdateCustomBalanceAccountMenuItems();

            HideDust = hideDustObservableObject;

            // Dispose unsubscribes the same OnSettingsChanged delegate.
            DesktopServices.EngineSettingsService.SubscribeToSettingsChanged(SWSubscribeType.Subscribe, OnSettingsChanged);
        }

        [ObservableProperty]
        public partial decimal? NavBtc { get; private set; }

        [ObservableProperty]
        public partial decimal? NavUser { get; private set; }

        public HideDustObservableObject<SWBalanceDTO> HideDust { get; }

        private void UpdateNavs(EngineSettingsDTO? settings = null)
        {
            // Settings passed in from a change event take priority; a call from a cache change
            // reads the current currency from the service.
            string userCurrency = settings?.UserBaseCurrency ?? DesktopServices.EngineSettingsService.GetUserBaseCurrency();
            var balanceDTOs = _balanceViewModelCache.Items.ToList();

            // Stays null when the cache is empty rather than becoming 0.
            decimal? navBtc = null;
            if (balanceDTOs.Count > 0)
            {
                navBtc = balanceDTOs.Sum(x => x.BTC_NAV);
                navBtc = navBtc.HasValue ? NumberUtils.RoundDecimalForDisplay(navBtc.Value) : navBtc;
            }

            decimal? navUser = null;
            // Only balances priced in the current base currency count, so items still carrying
            // another currency are left out and navUser stays null if none match.
            var userBalanceDTOs = balanceDTOs.Where(x => x.UserCurrency == userCurrency).ToList();
            if (userBalanceDTOs.Count > 0)
            {
                // Sum over nullable decimals skips nulls, e.g. 10, null and 5 give 15, and
                // GetValueOrDefault turns the result into a non-null value.
                navUser = userBalanceDTOs.Sum(x => x.UserCurrency_NAV).GetValueOrDefault();
                navUser = navUser.HasValue ? NumberUtils.RoundDecimalForDisplay(navUser.Value) : navUser;
            }

            // The sums may be computed on the cache's thread, so the notifying properties are set
            // on the main thread.
            RxApp.MainThreadScheduler.Schedule(() =>
            {
                NavBtc = navBtc;
                NavUser = navUser;
            });
        }

        private Task OnSettingsChanged(EngineSettingsDTO settings)
        {
            UpdateNavs(settings);
            return Task.CompletedTask;
        }

        private void UpdateCustomBalanceAccountMenuItems()
        {
            // The menu is rebuilt from scratch on every call.
            CustomBalanceAccountMenuItems.Clear();
            foreach (var apiKey in _apiKeyWithExchangeSource.AllApiKeys.Items
                .Where(x => x.ExchangeName == WebService.Models.ExchangeName.BalanceCustom)
                .OrderBy(x => x.Account, StringComparer.OrdinalIgnoreCase))
            {
                CustomBalanceAccountMenuItems.Add(new MenuItemViewModel
                {
                    Header = apiKey.Account,
                    Command = OpenCustomBalanceAccountCommand,
                    CommandParameter = apiKey.UniqueId,
                });
            }

            // The separator appears only when at least one account entry comes before it.
            if (CustomBalanceAccountMenuItems.Count > 0)
            {
                CustomBalanceAccountMenuItems.Add(MenuItemViewModel.Separator);
            }

            // No CommandParameter, so the command receives null and opens a new account.
            CustomBalanceAccountMenuItems.Add(new MenuItemViewModel
            {
                Header = "Add New Account",
                Command = OpenCustomBalanceAccountCommand,
                IconResourceName = "iconAdd",
            });
        }

        /// <summary>
        /// Generates OpenCustomBalanceAccountCommand. A null or blank id creates a new
        /// custom-balance key, and any other id edits the matching one.
        /// </summary>
        [RelayCommand]
        private async Task OpenCustomBalanceAccount(string? apiKeyUniqueId)
        {
            ApiKeyViewModel? editor = null;
            try
            {
                var keyFileManager = _apiKeyWithExchangeSource.KeyFileManager;
                // Editing requires a key file that is loaded and validated.
                if (keyFileManager.GetLoadedKeyFileProperties() is null || !keyFileManager.Validated)
                {
                    await DesktopServices.WindowDialogService.ShowDialog("Custom Balances", "Open and unlock a key file before editing Custom Balances.", "OK");
                    return;
                }

                ApiKeyFullDTO? existing = null;
                if (!string.IsNullOrWhiteSpace(apiKeyUniqueId))
                {
                    // SingleOrDefault throws if more than one key matches, and that exception is
                    // logged by the catch below.
                    existing = keyFileManager.GetApiKeyFullDTOs().SingleOrDefault(x => x.UniqueId == apiKeyUniqueId && x.ExchangeName == WebService.Models.ExchangeName.BalanceCustom);
                    if (existing is null)
                    {
                        await DesktopServices.WindowDialogService.ShowDialog("Custom Balances", "This Custom Balance account no longer exists in the current key file.", "OK");
                        return;
                    }
                }

                bool isNew = existing is null;
                editor = isNew
                    ? new ApiKeyViewModel(keyFileManager, _apiKeyWithExchangeSource.ApiKeyPreLoadService, _apiKeyWithExchangeSource.AlgoManager, WebService.Models.ExchangeName.BalanceCustom, canChangeExchange: false)
                    : new ApiKeyViewModel(existing!, keyFileManager, _apiKeyWithExchangeSource.ApiKeyPreLoadService, _apiKeyWithExchangeSource.AlgoManager, false)
                    {
                        CanChangeExchange = false,
                    };

                var result = await DesktopServices.WindowDialogService.ShowDialog("API Keys", editor, "Save", "Cancel");
                if (result != MITEVEX.Core.ViewModels.ViewModels.Dialogs.DialogResult.Ok)
                    return;

                ApiKeyFullDTO? savedKey;
                if (isNew)
                {
                    // A null result from saving ends the command without loading anything.
                    savedKey = await editor.AddToKeyFile();
                }
                else
                {
                    await editor.UpdateInKeyFile();
                    savedKey = editor.Model;
                }
                if (savedKey is null)
                    return;

                // The key is loaded into Subway when no exchange exists for its id or the existing
                // one is not a custom-balance exchange.
                if (!DesktopServices.Subway.TryGetSWExchange(savedKey.UniqueId, out var exchange) || exchange is not MITEVEX.Models.Interfaces.ICustomBalanceSWExchange)
                {
                    var apiKey = keyFileManager.GetApiKeyDTOs().Single(x => x.UniqueId == savedKey.UniqueId);
                    await DesktopServices.Subway.LoadKey(apiKey);
                }
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex, nameof(OpenCustomBalanceAccount));
            }
            finally
            {
                // Runs on every path, including early returns and logged errors.
                editor?.Dispose();
            }
        }

        public void Dispose()
        {
            _disposables.Dispose();
            DesktopServices.EngineSettingsService.SubscribeToSettingsChanged(SWSubscribeType.Unsubscribe, OnSettingsChanged);
        }
    }
}
