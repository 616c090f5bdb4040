/*
 * Container view model that holds a list of child setting view models and presents them as one
 * setting. Its Value is the child list itself, and HasValidationErrors is true when any child
 * reports errors. Handlers attached in the constructor relay child error changes upward. Replacing
 * the list through Settings or Value raises the dependent HasValidationErrors and HasSettings
 * notifications.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

using TEMImage.Shared.ApplicationSettings.Presentation.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation.Views;

namespace TEMImage.Shared.ApplicationSettings.Presentation.ViewModels
{
    public partial class GroupedSettingsViewModel : ObservableObject, ISettingViewModel
    {
        [ObservableProperty] private List<ISettingViewModel> _settings;

        public GroupedSettingsViewModel(
            string displayName,
            string description,
            List<ISettingViewModel>? settings = null,
            bool showHeader = false,
            bool useCompactCards = false)
        {
            // A null list becomes an empty one, so HasSettings and HasValidationErrors never see
            // null; HasValidationErrors on an empty group is false.
            _settings = settings ?? new List<ISettingViewModel>();
            DisplayName = displayName;
            Description = description;
            ShowHeader = showHeader;
            UseCompactCards = useCompactCards;

            foreach (var child in _settings)
            {
                child.PropertyChanged += OnChildPropertyChanged;
            }
        }

        private void OnChildPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only a child's error flag is forwarded; other child property changes are ignored
            // here.
            if (e.PropertyName == nameof(ISettingViewModel.HasValidationErrors))
            {
                OnPropertyChanged(nameof(HasValidationErrors));
            }
        }

        public object? Value
        {
            get => Settings;
            set
            {
                // Null resets to an empty list; any object that is not a List<ISettingViewModel>
                // makes the cast throw InvalidCastException.
                Settings = value is null
                    ? new List<ISettingViewModel>()
                    : (List<ISettingViewModel>)value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Value)));
            }
        }
        public virtual Type GetViewType()
        {
            return typeof(GroupedSettingsView);
        }

        public string Description { get; init; }

        public string DisplayName { get; init; }

        public bool HasValidationErrors => Settings.Any(s => s.HasValidationErrors);

        public bool ShowHeader { get; init; }

        public bool UseCompactCards { get; init; }

        public bool HasSettings => Settings.Count > 0;
        partial void OnSettingsChanged(List<ISettingViewModel> value)
        {
            OnPropertyChanged(nameof(HasValidationErrors));
            OnPropertyChanged(nameof(HasSettings));
        }
    }
}
