/*
 * Drives a key file page. It owns the info, open and import child view models, mirrors the key
 * manager's state into IsKeyFileSelected and IsKeyFileUnlocked, and exposes commands to close the
 * key file, create a new one and save it under a new path. Key file change events are queued onto
 * the UI thread before the children and the flags are refreshed, and those flags decide whether
 * the close and save commands can run. Closing or creating first checks that no API key is loaded,
 * and each completed file operation returns the page to index 0.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.Services;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager
{
    public partial class KeyFileViewModel : ViewModelBase, IDisposable
    {
        readonly CompositeDisposable _disposables;
        readonly IKeyFileManager _keyFileManager;
        readonly ApiKeyWithExchangeSource _apiKeyWithExchangeSource;

        public KeyFileViewModel(IKeyFileManager keyFileManager, ApiKeyWithExchangeSource apiKeyWithExchangeSource)
        {
            _disposables = new CompositeDisposable();
            _keyFileManager = keyFileManager;
            _apiKeyWithExchangeSource = apiKeyWithExchangeSource;

            // The children are built before subscribing and before UpdateObservableProperties,
            // because that method calls into the info and open view models.
            KeyFileInfoViewModel = new KeyFileInfoViewModel(keyFileManager);
            // The open view model receives this instance as its parent.
            KeyFileOpenViewModel = new KeyFileOpenViewModel(keyFileManager, apiKeyWithExchangeSource, this);
            KeyFileImportViewModel = new KeyFileImportViewModel(keyFileManager);

            _keyFileManager.SubscribeToOnKeyFileChanged(SWSubscribeType.SUBSCRIBE, CallBack_KeyFileModified);
            UpdateObservableProperties();
        }

        private async Task CallBack_KeyFileModified(EventArgs e)
        {
            try
            {
                // The event may arrive off the UI thread, so the refresh is queued on ReactiveUI's
                // main thread scheduler. Only the scheduling happens inside the try, so a failure
                // during the refresh itself is not caught here.
                RxApp.MainThreadScheduler.Schedule(UpdateObservableProperties);
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex);
            }
        }

        private void UpdateObservableProperties()
        {
            KeyFileInfoViewModel.UpdateObservableProperties();
            KeyFileOpenViewModel.UpdateObservableProperties();

            IsKeyFileUnlocked = _keyFileManager.Validated;
            // A key file counts as selected whenever the manager returns loaded properties, even
            // if it is not validated. Setting either flag re-evaluates the command it is tied to.
            IsKeyFileSelected = _keyFileManager.GetLoadedKeyFileProperties() != null;
        }

        public KeyFileInfoViewModel KeyFileInfoViewModel { get; init; }
        public KeyFileOpenViewModel KeyFileOpenViewModel { get; init; }
        public KeyFileImportViewModel KeyFileImportViewModel { get; init; }

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SaveKeyFileAsCommand))]
        public partial bool IsKeyFileUnlocked { get; set; }

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(CloseKeyFileCommand))]
        public partial bool IsKeyFileSelected { get; set; }

        [ObservableProperty]
        public partial int SelectedPageIndex { get; set; }


        /// <summary>
        /// Enabled only while IsKeyFileSelected is true; returns without closing when
        /// CanCloseKeyFile refuses.
        /// </summary>
        [RelayCommand(CanExecute = nameof(IsKeyFileSelected))]
        private async Task CloseKeyFile()
        {
            try
            {
                if (!await CanCloseKeyFile("Please unload all accounts before closing the key file."))
                    return;

                _keyFileManager.CloseFile();
                NavigateBackToInfoPage();
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex);
            }

        }

        [RelayCommand]
        public async Task CreateNewKeyFile()
        {
            try
            {
                if (!await CanCloseKeyFile("Please unload all accounts before creating a new key file."))
                    return;

                // Stops without any message if no file dialog service is available or the picker
                // returns a null or blank path.
                var savePicker = GetService<IFileDialog>();
                if (savePicker is null)
                    return;
                var file = await savePicker.SaveFilePickerAsync("Save As", "Ixnoren", "keys");
                if (string.IsNullOrWhiteSpace(file))
                    return;
                // The new file is created only after the loaded-key check passes, and then the
                // page resets to the first tab.
                await _keyFileManager.New(file);
                NavigateBackToInfoPage();
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex);
            }
        }

        /// <summary>
        /// Unlike creating a file, saving under a new path skips the loaded-key check, but the
        /// command is enabled only while the key file is unlocked.
        /// </summary>
        [RelayCommand(CanExecute = nameof(IsKeyFileUnlocked))]
        public async Task SaveKeyFileAs()
        {
            try
            {
                var savePicker = GetService<IFileDialog>();
                if (savePicker is null)
                    return;
                var file = await savePicker.SaveFilePickerAsync("Save As", "Ixnoren", "keys");
                if (string.IsNullOrWhiteSpace(file))
                    return;
                await _keyFileManager.SaveKeyFileAs(file);
                NavigateBackToInfoPage();
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex);
            }
        }

        public void NavigateBackToInfoPage()
        {
            SelectedPageIndex = 0;
        }

        async Task<bool> CanCloseKeyFile(string message)
        {
            // Any API key whose LoadedStatus is not NotLoaded blocks the action. With one loaded
            // key the count is 1, so the method logs a warning, shows the message if a local
            // overlay dialog service exists, and returns false.
            if (_apiKeyWithExchangeSource.AllApiKeys.Items.Where(x => x.LoadedStatus != SWExchangeLoadingStatus.NotLoaded).Count() > 0)
            {
                await GlobalServices.Logger.Warn(message);

                var overlayDialogService = GetService<IOverlayDialogService>(OverlayScope.Local);
                if (overlayDialogService != null) await overlayDialogService.ShowMessage("Unload key to continue", message);

                return false;
            }
            else
                return true;
        }

        public void Dispose()
        {
            // Unsubscribing stops the manager from calling back into this instance. The open child
            // view model is disposed here because this class created it.
            _disposables.Dispose();
            _keyFileManager.SubscribeToOnKeyFileChanged(SWSubscribeType.UNSUBSCRIBE, CallBack_KeyFileModified);
            KeyFileOpenViewModel.Dispose();
        }
    }
}
