/*
 * Runs the add/edit form for a webhook notification. It holds the target URL and an optional
 * custom message, checks the URL and refreshes a preview as the user types. The constructor sets
 * up two Rx subscriptions that sample their property every 500 ms and write the results on the UI
 * thread; _disposables owns both. CreateNotificationParameters packs the URL and message into a
 * view model when the form is confirmed. Call Dispose to end both subscriptions.
 */
using System.Reactive.Disposables.Fluent;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Notifications;
using MITEVEX.Models.EngineModels.Automations.Notifications.CreationParameters;

namespace MITEVEX.ViewModels.ViewModels.Automations.Notifications
{
    public partial class AddEditWebhookNotificationViewModel : ViewModelBase, IAddEditNotificationViewModel, IDisposable
    {
        private readonly AutomationParameters _automationParameters;

        #region Fields

        private string _url = string.Empty;

        private bool _isUrlValid = true;
        private string _preview = string.Empty;
        private string _customWebhookNotificationMessage;

        #endregion

        #region Properties

        public string URL
        {
            get => _url;
            set => SetProperty(ref _url, value);
        }

        public bool IsURLValid
        {
            get => _isUrlValid;
            private set => SetProperty(ref _isUrlValid, value);
        }

        public string Preview
        {
            get => _preview;
            set => SetProperty(ref _preview, value);
        }

        public string CustomWebhookNotificationMessage
        {
            get => _customWebhookNotificationMessage;
            set => SetProperty(ref _customWebhookNotificationMessage, value);
        }

        #endregion
        private readonly CompositeDisposable _disposables = new();
        public AddEditWebhookNotificationViewModel(AutomationParameters automationParameters, WebhookNotificationParameters? webhookNotificationParameters = null, string? customWebhookNotificationMessage = "")
        {
            CustomWebhookNotificationMessage = customWebhookNotificationMessage;
            _automationParameters = automationParameters;
            if (webhookNotificationParameters != null)
            {
                URL = webhookNotificationParameters.FullURL;
            }
            // Fills Preview at once, because the message subscription below only reacts at its
            // first 500 ms sample.
            UpdatePreview();
            // WhenAnyValue emits the current URL and then every change. Sample passes on at most
            // the latest value per 500 ms, and IsValidUrl runs on the timer thread before
            // ObserveOn hands the result to the UI thread.
            this.WhenAnyValue(x => x.URL)
                .Sample(TimeSpan.FromMilliseconds(500))
                .Select(url => IsValidUrl(url))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(isValid =>
                {
                    IsURLValid = isValid;
                }).DisposeWith(_disposables);
            this.WhenAnyValue(x => x.CustomWebhookNotificationMessage)
                .Sample(TimeSpan.FromMilliseconds(500))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(_ => UpdatePreview())
                .Subscribe()
                .DisposeWith(_disposables);
        }

        private bool IsValidUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var result)
                   && (result.Scheme == Uri.UriSchemeHttp || result.Scheme == Uri.UriSchemeHttps);
        }

        private void UpdatePreview()
        {
            // Only a null or empty message counts as absent here, so whitespace-only text is shown
            // as it is.
            Preview = !string.IsNullOrEmpty(CustomWebhookNotificationMessage)
                ? CustomWebhookNotificationMessage
                : _automationParameters.BuildNotificationMessage(NotificationType.Webhook);
        }


        /// <summary>
        /// Uses the passed automationParameters, not the stored ones, to build the preview of the
        /// returned view model.
        /// </summary>
        public NotificationParametersViewModelBase CreateNotificationParameters(
            AutomationParameters automationParameters)
        {
            var webhookNotificationParameters = new WebhookNotificationParameters()
            {
                FullURL = URL,
                Body = CustomWebhookNotificationMessage
            };
            return new WebhookNotificationParametersViewModel(automationParameters, CustomWebhookNotificationMessage,
                webhookNotificationParameters);
        }

        public void Dispose()
        {
            _disposables.Dispose();
        }
    }
}
