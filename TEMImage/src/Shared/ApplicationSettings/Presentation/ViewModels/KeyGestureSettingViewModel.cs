/*
 * Setting row for a keyboard shortcut that can be flagged as clashing with other shortcuts. A
 * caller passes the conflicting display names to SetGestureCollision. That method sets the
 * inherited ValidationError flag, builds a localized message and raises the notifications the view
 * binds to.
 */
using System;
using Avalonia.Media;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation.Views.SingleSetting;
using TEMImage.Shared.Localization.Service;

namespace TEMImage.Shared.ApplicationSettings.Presentation.ViewModels
{
    /// <summary>
    /// Single-row setting VM for a keyboard shortcut.
    /// </summary>
    public sealed class KeyGestureSettingViewModel : SingleSettingViewModel
    {
        private string? _collisionMessage;

        public KeyGestureSettingViewModel(ISetting setting, string displayName, string description)
            : base(setting, displayName, description)
        {
        }

        public string RecordingPrompt => SettingsLocalization.Resolve(
            "Settings_KeyGesture_Recording", "Press a shortcut…");

        public string? ValidationErrorMessage => _collisionMessage;

        /// <summary>Display name of the shortcut this gesture clashes with, or <c>null</c>.</summary>
        public void SetGestureCollision(string? conflictingDisplayNames)
        {
            bool has = !string.IsNullOrEmpty(conflictingDisplayNames);
            // For example, "Undo" with the fallback text gives "Already used by Undo"; a null or
            // empty argument clears the message.
            string? msg = has
                ? string.Format(SettingsLocalization.Resolve("Settings_KeyGesture_Collision",
                                                             "Already used by {0}"),
                                conflictingDisplayNames!)
                : null;
            // Returns early when neither the flag nor the message changes, so repeated calls with
            // the same names raise no notifications.
            if (ValidationError == has && _collisionMessage == msg) return;
            ValidationError     = has;
            _collisionMessage   = msg;
            OnPropertyChanged(nameof(ValidationError));
            OnPropertyChanged(nameof(HasValidationErrors));
            OnPropertyChanged(nameof(BorderBrush));
            OnPropertyChanged(nameof(ValidationErrorMessage));
        }

        public override Type GetViewType() => typeof(KeyGestureSettingView);
    }
}
