/*
 * Hosts the toast, Telegram and webhook notification editors for an automation behind one tab
 * index, and returns notification parameters from the editor on the selected tab. The constructor
 * reads the engine settings to learn whether Telegram is enabled. It then builds all three editors
 * from the same automation parameters, and Dispose passes disposal on to each of them. The
 * Telegram settings command lets the user turn on or change Telegram in the settings dialog.
 * Afterwards it re-reads the settings so the enabled flag matches what was saved.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.ViewModels.Services;
using System;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.ViewModels.Settings;

namespace MITEVEX.ViewModels.ViewModels.Automations.Notifications
{
    public partial class AddEditNotificationViewModel : Core.ViewModels.ViewModels.ViewModelBase, IDisposable
    {
        /// <summary>
        /// Tab 0 selects toast, 1 selects Telegram and 2 selects webhook. Each change re-raises the
        /// three Is...Selected flags so bound views update. Any other value makes
        /// CreateNotificationParameters throw.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsToastNotificationSelected))]
        [NotifyPropertyChangedFor(nameof(IsTelegramNotificationSelected))]
        [NotifyPropertyChangedFor(nameof(IsWebhookNotificationSelected))]
        private int selectedTabIndex;

        /// <summary>
        /// Replaced each time the settings dialog closes. The attribute also raises a change
        /// notification for TelegramEnabled, which is assigned on its own right after.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TelegramEnabled))]
        public partial EngineSettingsDTO TelegramSettings { get; private set; }

        #region Property prievewables

        /// <summary>
        /// A separate observable flag copied from TelegramSettings.TelegramEnabled, so bindings see
        /// it change when the settings are re-read.
        /// </summary>
        [ObservableProperty]
        private bool telegramEnabled;

        #endregion Property prievewables

        #region ViewModelProperties

        public bool IsToastNotificationSelected => SelectedTabIndex == 0;
        public bool IsTelegramNotificationSelected => SelectedTabIndex == 1;
        public bool IsWebhookNotificationSelected => SelectedTabIndex == 2;

        public AddEditToastNotificationViewModel AddEditToastNotification { get; }
        public AddEditTelegramNotificationViewModel AddEditTelegramNotification { get; }
        public AddEditWebhookNotificationViewModel AddEditWebhookNotification { get; }

        #endregion ViewModelProperties

        #region ViewModelCommands

        [RelayCommand]
        private async void OpenTelegramSettings()
        {
            try
            {
                // When Telegram is off, the user is asked first. When it is on, the settings page
                // opens straight away.
                if (!TelegramSettings.TelegramEnabled)
                {
                    var result = await DesktopServices.WindowDialogService.ShowDialog(
                            "Telegram service not enabled",
                            "Please setup and enable the Telegram service in Settings before using it for automation notifications." +
                            Environment.NewLine + " Would you like to set it up now?",
                            "Go to Settings",
                            "Cancel");

                    // Only the primary button opens settings. Cancel or any other result goes
                    // straight to re-reading the settings.
                    if (result == Core.ViewModels.ViewModels.Dialogs.DialogResult.Primary)
                    {
                        await SettingsViewModel.ShowUserSettingsDialog(SettingsViewPage.TelegramBot);
                    }

                    // Settings are re-read whether or not the dialog was opened, so
                    // TelegramEnabled reflects anything saved in the meantime.
                    TelegramSettings = DesktopServices.EngineSettingsService.GetEngineSettingsClone();
                    TelegramEnabled = TelegramSettings.TelegramEnabled;
                    return;
                }
                await SettingsViewModel.ShowUserSettingsDialog(SettingsViewPage.TelegramBot);
                TelegramSettings = DesktopServices.EngineSettingsService.GetEngineSettingsClone();
                TelegramEnabled = TelegramSettings.TelegramEnabled;
            }
            catch (Exception e)
            {
                // The command returns void, so failures are logged here instead of reaching a
                // caller.
                await GlobalServices.Logger.Error_UI(e);
            }

        }

        #endregion ViewModelCommands

        #region Constructor

        public AddEditNotificationViewModel(AutomationParameters automationParameters)
        {
            TelegramSettings = DesktopServices.EngineSettingsService.GetEngineSettingsClone();
            // Only sets true. False needs no assignment because it is the field default.
            if (TelegramSettings.TelegramEnabled) TelegramEnabled = true;
            AddEditToastNotification = new AddEditToastNotificationViewModel(automationParameters);
            AddEditTelegramNotification = new AddEditTelegramNotificationViewModel(automationParameters);
            AddEditWebhookNotification = new AddEditWebhookNotificationViewModel(automationParameters, null);

            // The tab index still holds its default of 0 at this point, so this call takes the
            // toast branch.
            CreateNotificationParameters(automationParameters);
        }

        /// <summary>
        /// Delegates to the editor on the selected tab. Each editor builds parameters from its own
        /// custom message and the automation parameters passed in.
        /// </summary>
        public NotificationParametersViewModelBase CreateNotificationParameters(AutomationParameters automationParameters)
        {
            if (IsToastNotificationSelected)
            {
                return AddEditToastNotification.CreateNotificationParameters(automationParameters);
            }
            else if (IsTelegramNotificationSelected)
            {
                return AddEditTelegramNotification.CreateNotificationParameters(automationParameters);
            }
            else if (IsWebhookNotificationSelected)
            {
                return AddEditWebhookNotification.CreateNotificationParameters(automationParameters);
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        #endregion Constructor

        public void Dispose()
        {
            AddEditToastNotification.Dispose();
            AddEditTelegramNotification.Dispose();
            AddEditWebhookNotification.Dispose();
        }
    }
}
