/*
 * Group of child setting view models that the view can expand or collapse; it passes the children
 * to the grouped base with the header and compact cards turned off, and it starts collapsed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using TEMImage.Shared.ApplicationSettings.Presentation.Interfaces;

namespace TEMImage.Shared.ApplicationSettings.Presentation.ViewModels
{
    public partial class ExpandableGroupSettingsViewModel : GroupedSettingsViewModel
    {
        [ObservableProperty]
        private bool _isExpanded;

        public ExpandableGroupSettingsViewModel(
            string displayName,
            string description,
            List<ISettingViewModel>? settings = null)
            : base(displayName, description, settings, showHeader: false, useCompactCards: false)
        {
            IsExpanded = false;
        }
    }
}
