/*
 * Edits the custom text of a Telegram notification and keeps a preview of the message to be sent.
 * The preview is the custom text when there is some, otherwise the message built from the
 * automation parameters for the Telegram type. Edits to the text are sampled every 500 ms, and the
 * preview is refreshed on the main thread. The subscription that does this sits in a disposable
 * group that Dispose releases. CreateNotificationParameters wraps the current text into Telegram
 * parameters.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Notifications;
using MITEVEX.Models.EngineModels.Automations.Notifications.CreationParameters;
using MA = MITEVEX.Models.EngineModels.Automations;
using MITEVEX.ViewModels.ViewModels;
using MITEVEX.Models;

namespace MITEVEX.ViewModels.ViewModels.Automations.Notifications
{
    public partial class AddEditTelegramNotificationViewModel : ViewModelBase, IAddEditNotificationViewModel
    {
        /// <summary>
        /// Owns the preview subscription. Disposing it stops further preview updates.
        /// </summary>
        private readonly CompositeDisposable _disposables = new();
        private readonly AutomationParameters _automationParameters;

        #region Propertypreviewables

        [ObservableProperty]
        private string preview = string.Empty;

        [ObservableProperty]
        public partial string? CustomTelegramNotificationMessage { get; set; }

        #endregion Propertypreviewables

        #region Constructor

        /// <summary>
        /// With the default empty message, the preview starts out as the built Telegram message.
        /// </summary>
        public AddEditTelegramNotificationViewModel(AutomationParameters automationParameters, string? customTelegramNotificationMessage = "")
        {
            CustomTelegramNotificationMessage = customTelegramNotificationMessage;
            _automationParameters = automationParameters;

            // Fills the preview at once, because the sampled stream below only emits after its
            // first 500 ms window.
            UpdatePreview();

            // Sample passes on at most the latest value per 500 ms window, so fast typing
            // refreshes the preview about twice a second. ObserveOn makes sure Preview is set on
            // the UI thread.
            this.WhenAnyValue(x => x.CustomTelegramNotificationMessage)
                .Sample(TimeSpan.FromMilliseconds(500))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(_ => UpdatePreview())
                .Subscribe()
                .DisposeWith(_disposables);
        }

        #endregion Constructor

        private void UpdatePreview()
        {
            // Null and empty text both fall back to the built message. For example, "" gives
            // BuildNotificationMessage(NotificationType.Telegram).
            if (!String.IsNullOrEmpty(CustomTelegramNotificationMessage))
            {
                Preview = CustomTelegramNotificationMessage;
            }
            else
            {
                Preview = _automationParameters.BuildNotificationMessage(NotificationType.Telegram);
            }
        }

        public NotificationParametersViewModelBase CreateNotificationParameters(AutomationParameters automationParameters)
        {
            // The same text goes both to the view model and to Message. Null or empty text is
            // passed on unchanged, not replaced by the preview.
            return new TelegramNotificationParametersViewModel(
                automationParameters,
                CustomTelegramNotificationMessage,
                new TelegramNotificationParameters()
                {
                    Message = CustomTelegramNotificationMessage
                }
                );
        }

        public void Dispose()
        {
            _disposables.Dispose();
        }
    }
}
