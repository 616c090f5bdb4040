/*
 * Describes one entry in the settings category list: its display text, icon, members and the view
 * model that edits them. HasValidationErrors is an observable copy of the editing view model's
 * flag and only updates when OnValidationErrorsChanged is called.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using TEMImage.Shared.ApplicationSettings.Presentation.Converters;
using TEMImage.Shared.ApplicationSettings.Presentation.Interfaces;

namespace TEMImage.Shared.ApplicationSettings.Presentation.ViewModels
{
    public partial class SettingsCategoryViewModel : ObservableObject
    {
        [ObservableProperty]
        private bool _hasValidationErrors = false;

        /// <summary>
        /// Computed on every read from Icon and DisplayName; no change notification is raised for
        /// it.
        /// </summary>
        public bool UsesStrokeIcon => SettingsCategoryIconConverter.UsesStrokeIcon(Icon, DisplayName);

        public string DisplayName { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Icon { get; set; } = "⚙️";
        public IReadOnlyList<SettingCategoryMember> Members { get; init; } = [];
        public ISettingViewModel? SettingsViewModel { get; set; }

        public void OnValidationErrorsChanged()
        {
            // A missing SettingsViewModel counts as having no errors.
            HasValidationErrors = SettingsViewModel?.HasValidationErrors ?? false;
        }
    }
}
