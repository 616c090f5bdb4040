/*
 * Group box around child settings whose body can be switched on and off. Each constructor passes
 * the children to the grouped base without a header or compact cards. Only the third constructor
 * ties the enable toggle to an ISetting, so flipping IsEnabled writes the new value into that
 * setting. ShowBody combines the toggle with whether any children exist, and the IsEnabled change
 * hook refreshes it.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation.Views;

namespace TEMImage.Shared.ApplicationSettings.Presentation.ViewModels
{
    public partial class GroupBoxSettingsViewModel : GroupedSettingsViewModel
    {
        /// <summary>
        /// Null when the toggle is not backed by a setting; then IsEnabled lives only in this view
        /// model.
        /// </summary>
        private readonly ISetting? _enableSetting;

        [ObservableProperty] private bool _showEnable;
        [ObservableProperty] private bool _isEnabled;

        public GroupBoxSettingsViewModel(
            string displayName,
            string description,
            bool showEnable,
            bool isEnabled,
            List<ISettingViewModel>? settings = null)
            : base(displayName, description, settings, false, false)
        {
            ShowEnable = showEnable;
            IsEnabled = isEnabled;
        }

        public GroupBoxSettingsViewModel(
            string displayName,
            string description,
            List<ISettingViewModel>? settings = null)
            : base(displayName, description, settings, false, false)
        {
            ShowEnable = false;
            IsEnabled = true;
        }

        public GroupBoxSettingsViewModel(
            string displayName,
            string description,
            ISetting? enableSetting,
            List<ISettingViewModel>? settings = null)
            : base(displayName, description, settings, false, false)
        {
            // Assigned before IsEnabled so that the change hook already sees the setting when the
            // value is set below.
            _enableSetting = enableSetting;

            if (_enableSetting != null)
            {
                ShowEnable = true;
                // The setting's Value must hold a boxed bool; null or any other type makes this
                // cast throw.
                IsEnabled = (bool)enableSetting!.Value!;
            }
            else
            {
                ShowEnable = false;
                IsEnabled = true;
            }
        }

        public bool ShowBody => IsEnabled && HasSettings;

        partial void OnIsEnabledChanged(bool value)
        {
            if (_enableSetting != null)
            {
                _enableSetting.Value = value;
            }

            OnPropertyChanged(nameof(ShowBody));
        }

        public override Type GetViewType() => typeof(GroupBoxSettingsView);
    }
}
