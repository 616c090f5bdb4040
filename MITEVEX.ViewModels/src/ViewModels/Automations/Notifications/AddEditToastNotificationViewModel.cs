/*
 * Edits the custom text of a desktop toast notification and keeps a preview of what will be shown.
 * The preview is the custom text when it is non-empty, otherwise the message the automation
 * parameters build for the Desktop type. A subscription samples the text every 500 ms and
 * refreshes the preview on the main thread. The subscription is held in a disposable group that
 * Dispose releases. CreateNotificationParameters packs the current text into toast parameters.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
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
    public partial class AddEditToastNotificationViewModel : ViewModelBase, IAddEditNotificationViewModel
    {
        /// <summary>
        /// Owns the preview subscription, so disposing it stops all further preview refreshes.
        /// </summary>
        private readonly CompositeDisposable _disposables = new();
        private readonly AutomationParameters _automationParameters;

        #region Property previewables

        [ObservableProperty]
        public partial string? CustomAppFeedbackNotificationMessage { get; set; }

        [ObservableProperty]
        private string? preview = String.Empty;

        #endregion Propert previewables

        #region Constructors

        /// <summary>
        /// The default empty message makes the preview start as the built Desktop message.
        /// </summary>
        public AddEditToastNotificationViewModel(AutomationParameters automationParameters, string? customAppFeedbackNotificationMessage = "")
        {
            CustomAppFeedbackNotificationMessage = customAppFeedbackNotificationMessage;
            _automationParameters = automationParameters;

            // Sets the preview immediately, because the sampled stream emits nothing until its
            // first 500 ms window ends.
            UpdatePreview();

            // Each 500 ms window forwards only the latest text, so bursts of typing cause one
            // refresh per window. The refresh then runs on the main thread scheduler.
            this.WhenAnyValue(x => x.CustomAppFeedbackNotificationMessage)
                .Sample(TimeSpan.FromMilliseconds(500))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(x => UpdatePreview())
                .Subscribe()
                .DisposeWith(_disposables);
        }

        #endregion Constructors

        private void UpdatePreview()
        {
            // Both null and "" count as no custom text and fall back to the built Desktop message.
            if (!String.IsNullOrEmpty(CustomAppFeedbackNotificationMessage))
            {
                Preview = CustomAppFeedbackNotificationMessage;
            }
            else
            {
                Preview = _automationParameters.BuildNotificationMessage(NotificationType.Desktop);
            }
        }

        public NotificationParametersViewModelBase CreateNotificationParameters(AutomationParameters automationParameters)
        {
            // The custom text is passed to the view model and also stored as ToastMessage. A null
            // or empty value stays as it is, and the preview text is not used.
            return new ToastNotificationParametersViewModel(
                automationParameters,
                CustomAppFeedbackNotificationMessage,
                new ToastNotificationParameters()
                {
                    ToastMessage = CustomAppFeedbackNotificationMessage
                }
                );
        }

        public void Dispose()
        {
            _disposables.Dispose();
        }
    }
}
