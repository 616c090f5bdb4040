/*
 * Shows the properties of the currently loaded key file as bindable values, and offers commands to
 * toggle the machine lock and to set or remove the password. The constructor and
 * UpdateObservableProperties copy a snapshot from IKeyFileManager into observable fields. Nothing
 * here refreshes that snapshot after a command runs, so the fields stay as they were until
 * UpdateObservableProperties is called again. The password command picks its dialog from the
 * cached IsPasswordProtected value, and command failures are logged instead of being thrown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.Core.ViewModels.Services.Dialogs;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager
{
    public partial class KeyFileInfoViewModel : ViewModelBase
    {
        private readonly IKeyFileManager _keyFileManager;

        public KeyFileInfoViewModel(IKeyFileManager keyFileManager)
        {
            this._keyFileManager = keyFileManager;
            // Fills the properties at construction so bindings show the current state at once;
            // when no file is loaded, every property becomes null.
            this.UpdateObservableProperties();
        }

        public void UpdateObservableProperties()
        {
            var keyFileProperties = this._keyFileManager.GetLoadedKeyFileProperties();
            this.KeyFileName = keyFileProperties?.KeyFileName;
            // Converts bytes to kilobytes with two decimals, for example 3000 / 1024 = 2.9296875,
            // which rounds to 2.93. Math.Round on a decimal uses banker's rounding by default.
            this.KeyFileSizeKiloBytes = keyFileProperties == null ? null : Math.Round(((decimal)keyFileProperties.KeyFileSizeBytes / 1024), 2);
            this.ApiKeyCount = keyFileProperties?.ApiKeyCount;
            this.KeyFileFullPath = keyFileProperties?.KeyFileFullPath;
            this.IsPasswordProtected = keyFileProperties?.IsPasswordProtected;
            this.IsPCLocked = keyFileProperties?.IsPCLocked;
            this.LastModifiedUtc = keyFileProperties?.LastModifiedUtc;
            this.CreatedUtc = keyFileProperties?.CreatedUtc;
        }

        /// <summary>
        /// Changing KeyFileName also raises a change notification for FileLoaded, which is derived
        /// from this name.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(FileLoaded))]
        private string? _keyFileName;

        [ObservableProperty]
        private decimal? _keyFileSizeKiloBytes;

        [ObservableProperty]
        private int? _apiKeyCount;

        [ObservableProperty]
        private string? _keyFileFullPath;

        [ObservableProperty]
        private bool? _isPasswordProtected;

        [ObservableProperty]
        private bool? _isPCLocked;

        [ObservableProperty]
        private DateTime? _lastModifiedUtc;

        [ObservableProperty]
        private DateTime? _createdUtc;

        /// <summary>
        /// True only when the name is neither null nor whitespace, so a null snapshot reads as no
        /// file loaded.
        /// </summary>
        public bool FileLoaded => !string.IsNullOrWhiteSpace(KeyFileName);

        [RelayCommand]
        private async Task TogglePCLock()
        {
            try
            {
                // Reads the lock state from the manager rather than from IsPCLocked, so the toggle
                // inverts the current state even when the bound properties are stale; it does
                // nothing when no file is loaded.
                var keyFileProperties = this._keyFileManager.GetLoadedKeyFileProperties();

                if (keyFileProperties != null)
                    await this._keyFileManager.SetMachineLock(!keyFileProperties.IsPCLocked);
            }
            catch (Exception ex)
            {
                // Logging here instead of rethrowing keeps the command from faulting.
                await GlobalServices.Logger.Error_UI(ex, nameof(TogglePCLock));
            }
        }

        [RelayCommand]
        private async Task ShowPasswordDialog()
        {
            try
            {
                if (IsPasswordProtected == null)
                    return; //This method is dependent on knowing if the key file is password protected

                if (IsPasswordProtected == true)
                    await this.ShowRemovePassword();
                else if (IsPasswordProtected == false)
                    await this.ShowSetPassword();
            }
            catch (Exception ex)
            {
                // Reached mainly by dialog errors and by SetPassword failures, because
                // ShowRemovePassword catches its own RemovePassword errors inside its loop.
                var dialogService = this.GetService<IOverlayDialogService>();

                if (dialogService != null)
                    await dialogService.ShowMessage("Error", "There was an error updating the password", default, default, nameof(DialogResult.OK));

                await GlobalServices.Logger.Error_UI(ex, nameof(ShowPasswordDialog));
            }
        }

        private async Task ShowRemovePassword()
        {
            var dialogService = this.GetService<IOverlayDialogService>();

            if (dialogService != null)
            {
                // Built with false here and with true in ShowSetPassword; the using declaration
                // disposes it when the method exits.
                using var passwordInput = new KeyFileSetRemovePasswordViewModel(this._keyFileManager, false);

                bool success = false;

                // Repeats until RemovePassword succeeds or the user closes the dialog with
                // anything but OK. The same input view model is reused on each retry.
                while (!success)
                {
                    if (await dialogService.ShowMessage("Remove Password", passwordInput, nameof(DialogResult.OK), default, nameof(DialogResult.Cancel)) != DialogResult.OK)
                        break;

                    try
                    {
                        await this._keyFileManager.RemovePassword(passwordInput.PasswordInput);

                        success = true;
                    }
                    catch (Exception)
                    {
                        // Any exception from RemovePassword counts as a failed attempt and is not
                        // rethrown.
                        success = false;
                    }

                    // Marks the input as invalid before the dialog is shown again.
                    if (!success)
                        passwordInput.ReportValidationFailure();
                }
            }
        }

        private async Task ShowSetPassword()
        {
            var dialogService = this.GetService<IOverlayDialogService>();

            if (dialogService != null)
            {
                using var passwordInput = new KeyFileSetRemovePasswordViewModel(this._keyFileManager, true);

                // Shown only once, with no retry; an exception from SetPassword goes up to
                // ShowPasswordDialog, which shows the error message.
                var passwordInputDialogResult = await dialogService.ShowMessage("Set Password", passwordInput, nameof(DialogResult.OK), default, nameof(DialogResult.Cancel));

                if (passwordInputDialogResult == DialogResult.OK)
                    await this._keyFileManager.SetPassword(passwordInput.PasswordInput);
            }
        }
    }
}
