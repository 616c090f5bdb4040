/*
 * Backs the API key entry fields for one exchange, adding a builder-code signing check and a
 * user-chosen list of dexes. The constructor watches ApiKey, and once a non-empty key settles it
 * asks _branTheBuilder once per second whether that address has signed, until the flag turns true
 * or the key changes. Commands open the signing page in a browser, open a dex picker built from
 * HyperLiquidDexSelectionViewModel, or remove a single dex. Updating exchange details clears the
 * signed flag and resets the dex list when the site differs.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;
using System.Reactive.Disposables.Fluent;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields
{
    public partial class HyperLiquidApiKeyFieldsViewModel : ApiKeyFieldsViewModel
    {
        /// <summary>
        /// Same instance as the constructor's branTheBuilder, viewed through IApiKeyEntryHelper so
        /// dex lists can be fetched.
        /// </summary>
        private readonly IApiKeyEntryHelper _apiKeyEntryHelper;

        /// <summary>
        /// Set only by the polling pipeline; reset to false on every ApiKey edit and every exchange
        /// details update.
        /// </summary>
        [ObservableProperty] public partial bool IsBuilderCodeSigned { get; private set; }
        /// <summary>
        /// True only for ExchangeSite.Global; recomputed after each exchange details update.
        /// </summary>
        [ObservableProperty] public partial bool RequiresSignedBuilderCode { get; private set; }

        /// <summary>
        /// Dex names the user has chosen; GetSupportedDexes hands out a copy of it.
        /// </summary>
        public ObservableCollection<string> SelectedDexes { get; set; } = new ObservableCollection<string>();

        /// <summary>
        /// Holds the key-polling subscription so Dispose can stop it.
        /// </summary>
        private CompositeDisposable _disposeAll = new CompositeDisposable();
        public HyperLiquidApiKeyFieldsViewModel(IBranTheBuilder branTheBuilder, ExchangeName exchangeName, ExchangeSite exchangeSite, Func<IOverlayDialogService?> tryGetDialogService) : base(branTheBuilder, exchangeName, exchangeSite, tryGetDialogService)
        {
            // Construction fails unless the builder also implements IApiKeyEntryHelper.
            if (branTheBuilder is not IApiKeyEntryHelper apiKeyEntryHelper)
            {
                throw new Exception("Expected type IApiKeyEntryHelper but recieved IBranTheBuilder");
            }
            _apiKeyEntryHelper = apiKeyEntryHelper;
            RequiresSignedBuilderCode = _exchangeSite == ExchangeSite.Global;

            // Each edit clears the flag at once; after 200 ms without edits, CombineLatest with a
            // 1 s interval replays the latest key on every tick. The check therefore repeats each
            // second while the key is non-empty and the flag is false.
            this.WhenAnyValue(x => x.ApiKey)
                .Do(x => IsBuilderCodeSigned = false)
                .Throttle(TimeSpan.FromMilliseconds(200))
                .CombineLatest(Observable.Interval(TimeSpan.FromMilliseconds(1000).Duration()))
                .Select(x => x.Item1)
                .Where(x => !string.IsNullOrEmpty(x))
                .Where(_ => !IsBuilderCodeSigned)
                .SelectMany(async (x) =>
                {
                    // Captured before the await so the reply can be matched against whatever key
                    // is current when it arrives.
                    var checkedKey = ApiKey;
                    var signed = await ValidateBuilderCodeIsSigned();
                    return (Key: checkedKey, Signed: signed);
                })
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(x =>
                {
                    // Drops stale replies, e.g. an answer for key A arriving after the field was
                    // edited to B.
                    if (x.Key == ApiKey) IsBuilderCodeSigned = x.Signed;
                })
                .Subscribe()
                .DisposeWith(_disposeAll);
        }

        /// <summary>
        /// Clears and refills the existing collection rather than replacing it, so anything bound
        /// to SelectedDexes sees the change.
        /// </summary>
        public void UpdateSelectedDexes(List<string> selectedDexes)
        {
            SelectedDexes.Clear();
            SelectedDexes.AddRange(selectedDexes);
        }

        [RelayCommand]
        public void OpenSignBuilderCodeFAQ()
        {
            // A failure to launch the browser is logged, not rethrown.
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://trading-platform.example/faqs/why-do-i-need-to-sign-a-builder-code-on-hyperliquid",
                    UseShellExecute = true
                });
            }
            catch (Exception e)
            {
                GlobalServices.Logger.Error_UI(e, nameof(OpenSignBuilderCodeFAQ));
            }
        }

        [RelayCommand]
        public async Task SignBuilderCode()
        {
            try
            {
                // No URL can be requested without an address; the user is told through the dialog
                // service when one exists, otherwise the message only goes to the log.
                if (string.IsNullOrEmpty(ApiKey))
                {
                    var dialog = _tryGetDialogService();
                    if (dialog != null)
                    {
                        await dialog.ShowMessage("Failed to Sign Builder Code", "Failed to generate sign builder code url.\nPlease enter account public address.");
                    }
                    else
                    {
                        await GlobalServices.Logger.Warn("Failed to generate sign builder code url. Please enter account public address.");
                    }

                    return;
                }

                var url = await _branTheBuilder.GenerateSignBuilderCodeUrl(ExchangeName.HyperLiquid, ApiKey);
                // A null URL is reported as wrong key details.
                if (url == null)
                {
                    var dialog = _tryGetDialogService();
                    if (dialog != null)
                    {
                        await dialog.ShowMessage("Failed to Sign Builder Code", "Failed to generate sign builder code url.\nPlease ensure api key details are correct.");
                    }
                    else
                    {
                        await GlobalServices.Logger.Warn("Failed to generate sign builder code url. Please ensure api key details are correct.");
                    }
                    return;
                }

                // Shell execution hands the URL to the default browser.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception e)
            {
                GlobalServices.Logger.Error_UI(e, nameof(SignBuilderCode));
            }
        }

        [RelayCommand]
        public async Task SelectDexes()
        {
            try
            {
                var overlayDialogService = _tryGetDialogService();
                // Without a dialog service the command does nothing.
                if (overlayDialogService != null)
                {
                    var dexes = await _apiKeyEntryHelper.TryGetHyperliquidDexes(_exchangeSite);
                    
                    // The picker receives the current selection so matching entries start ticked.
                    var dexSelectionViewModel = new HyperLiquidDexSelectionViewModel(dexes, SelectedDexes.ToList());
                    var result = await overlayDialogService.ShowMessage("Hyperliquid Dexes", dexSelectionViewModel, "Save", null, "Cancel");
                    // Only Save (DialogResult.Yes) replaces the selection; Cancel keeps the old
                    // list. The picker is disposed after either answer to end its subscription.
                    if (result == DialogResult.Yes)
                    {
                        SelectedDexes.Clear();
                        SelectedDexes.AddRange(dexSelectionViewModel.GetSelectedDexes());
                    }
                    dexSelectionViewModel.Dispose();
                }
            }
            catch (Exception e)
            {
                await GlobalServices.Logger.Error_UI(e, nameof(SelectDexes));
            }
        }

        [RelayCommand]
        public async Task RemoveDex(string dex)
        {
            try
            {
                SelectedDexes.Remove(dex);
            }
            catch (Exception e)
            {
                await GlobalServices.Logger.Error_UI(e, nameof(RemoveDex));
            }
        }

        /// <summary>
        /// Yields false for a malformed address, a null answer from the service, or any exception,
        /// so the polling pipeline simply tries again on the next tick.
        /// </summary>
        private async Task<bool> ValidateBuilderCodeIsSigned()
        {
            try
            {
                var publicKey = ApiKey;
                if (!IsValidEthAddressFormat(publicKey)) return false;

                return (await _branTheBuilder.HasSignedIxnorenBuilderCode(ExchangeSite.Global, ExchangeName.HyperLiquid, publicKey)).GetValueOrDefault();
            }
            catch (Exception e)
            {
                await GlobalServices.Logger.Error(e, nameof(ValidateBuilderCodeIsSigned));
                return false;
            }
        }

        private bool IsValidEthAddressFormat(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return false;
            }

            // Requires 0x followed by exactly 40 hex digits in either case; a missing prefix or 39
            // or 41 digits fails.
            return Regex.IsMatch(address, "^0x[a-fA-F0-9]{40}$");
        }

        public override void UpdateExchangeDetailObservables(bool supportsTestNet, bool usesPublicKey, string publicKeyWatermark, bool usesPrivateKey, string privateKeyWatermark, bool usesThirdEntry, string thirdEntryWatermark, ExchangeSite exchangeSite)
        {
            // Computed before the base call, so the incoming site is compared with the site held
            // before the update.
            var refreshHyperliquidData = exchangeSite != _exchangeSite;
            base.UpdateExchangeDetailObservables(supportsTestNet, usesPublicKey, publicKeyWatermark, usesPrivateKey, privateKeyWatermark, usesThirdEntry, thirdEntryWatermark, exchangeSite);
            RequiresSignedBuilderCode = _exchangeSite == ExchangeSite.Global;
            // Any earlier signing result is discarded; the polling pipeline sets it again.
            IsBuilderCodeSigned = false;

            if (refreshHyperliquidData)
            {
                // Resets the selection to a single default entry only when the site actually
                // changed.
                UpdateSelectedDexes(["xyz"]);
            }
        }

        public override void Dispose()
        {
            // Stops the key polling before base cleanup.
            _disposeAll.Dispose();
            base.Dispose();
        }

        public List<string> GetSupportedDexes()
        {
            // Returns a copy, so edits by the caller do not touch SelectedDexes.
            return SelectedDexes.ToList();
        }
    }
}
