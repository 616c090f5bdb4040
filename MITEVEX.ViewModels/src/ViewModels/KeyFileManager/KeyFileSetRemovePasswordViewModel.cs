/*
 * Backs a dialog where a password is typed once, or twice when ShowCompareBox is set, and decides
 * whether the dialog may go ahead. Each edit to either password box, and each key file change
 * reported by the manager, reruns UpdateObservableBooleans, which derives ShowError and CanProceed
 * from the current inputs. The subscription made in the constructor is removed only in Dispose, so
 * callers must dispose the instance to stop receiving key file changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using System.ComponentModel.DataAnnotations;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager
{
    public partial class KeyFileSetRemovePasswordViewModel : ViewModelBase, ICanProceedDialog, IDisposable
    {
        readonly IKeyFileManager _keyFileManager;

        public KeyFileSetRemovePasswordViewModel(IKeyFileManager keyFileManager, bool showCompareBox)
        {
            _keyFileManager = keyFileManager;

            ShowCompareBox = showCompareBox;
            // ShowCompareBox must be set before this first evaluation; with the compare box off,
            // CanProceed starts as true.
            UpdateObservableBooleans();

            _keyFileManager.SubscribeToOnKeyFileChanged(SWSubscribeType.SUBSCRIBE, _manager_KeyFileModified);
        }

        /// <summary>
        /// Runs on each key file change; any exception is logged here and not rethrown from this
        /// handler.
        /// </summary>
        private async Task _manager_KeyFileModified(EventArgs e)
        {
            try
            {
                UpdateObservableBooleans();
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex);
            }
        }

        [ObservableProperty]
        public partial bool ShowCompareBox { get; set; }

        [ObservableProperty]
        public partial string PasswordInput { get; set; }

        [ObservableProperty]
        public partial string PasswordComparison { get; set; }

        [ObservableProperty]
        public partial bool ShowError { get; set; }

        [ObservableProperty]
        public partial bool ValidationFailed { get; set; }

        [ObservableProperty]
        public partial bool CanProceed { get; set; }

        partial void OnPasswordInputChanged(string value)
        {
            // In single entry mode there is no mismatch to show, so typing clears an error left by
            // ReportValidationFailure.
            if (!ShowCompareBox)
            {
                ShowError = false;
                ValidationFailed = false;
            }
            UpdateObservableBooleans();
        }

        private void UpdateObservableBooleans()
        {
            // With the compare box, both fields must be non-blank and identical. For example,
            // "abc" and "abd" give ShowError true and CanProceed false, while a blank field hides
            // the error but still blocks proceeding.
            if (ShowCompareBox)
            {
                if (string.IsNullOrWhiteSpace(PasswordInput)
                    || string.IsNullOrWhiteSpace(PasswordComparison))
                {
                    ShowError = false;
                    CanProceed = false;
                    return;
                }

                if (PasswordInput == PasswordComparison)
                {
                    ShowError = false;
                    CanProceed = true;
                    return;
                }
                else
                {
                    ShowError = true;
                    CanProceed = false;
                    return;
                }
            }
            else
            {
                // Single entry mode accepts any input, even empty, and leaves ShowError as it was.
                CanProceed = true;
                return;
            }
        }

        partial void OnPasswordComparisonChanged(string oldValue, string newValue)
        {
            UpdateObservableBooleans();
        }

        public void ReportValidationFailure()
        {
            ShowError = true;
            // Resetting to false first forces a change notification for ValidationFailed even when
            // it is already true, so each reported failure is signalled again.
            ValidationFailed = false;
            ValidationFailed = true;
        }

        public void Dispose()
        {
            _keyFileManager.SubscribeToOnKeyFileChanged(SWSubscribeType.UNSUBSCRIBE, _manager_KeyFileModified);
        }
    }
}
