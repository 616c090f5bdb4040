/*
 * Base view model for a single setting editor. It wraps an ISetting, forwards the setting's value
 * and change notifications, derives nullability and the optional watermark from the setting type,
 * and picks the editor view from that type. Validation state lives in ValidationError, which
 * derived classes set and announce themselves; BorderBrush is red while it is true.
 */
using System.ComponentModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TEMImage.Lang;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation.Views.SingleSetting;
using TEMImage.Shared.Localization.Service;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Shared.ApplicationSettings.Presentation.ViewModels
{
    public class SingleSettingViewModel : ObservableObject, ISettingViewModel, INotifyPropertyChanged
    {
        protected ISetting _setting;
        /// <summary>
        /// Writes go straight to the setting without validation; the numeric view model hides this
        /// property with its own Value.
        /// </summary>
        public object? Value { get => _setting.Value; set => _setting.Value = value; }
        public bool ShowLabel { get; set; } = true;
        public string Description { get; init; }
        public string DisplayName { get; init; }
        public bool IsNullable { get; init; }
        public string Watermark { get; init; }
        public IBrush? BorderBrush
        {
            get
            {
                if (ValidationError)
                    return Brushes.Red;
                return Brushes.Black;
            }
        }
        /// <summary>
        /// This is a plain property without change notification. Whoever sets it must raise the
        /// ValidationError, BorderBrush and HasValidationErrors changes, as ValidateValue in the
        /// numeric view model does.
        /// </summary>
        public bool ValidationError { get; set; }
        public bool HasValidationErrors => ValidationError;

        public SingleSettingViewModel(ISetting setting, string displayName, string description)
        {
            _setting = setting;
            DisplayName = displayName;
            Description = description;
            // Relays every setting property change under the same name, so bindings to Value
            // refresh when the setting changes elsewhere.
            _setting.PropertyChanged += (obj, args) => OnPropertyChanged(args);
            Type type = _setting.GetSettingType();
            // Reference types and Nullable<T> count as nullable: string and int? are nullable,
            // while int is not.
            IsNullable = !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
            Watermark = IsNullable ? SettingsLocalization.Resolve("Settings_Optional", "Optional") : string.Empty;
        }

        public virtual Type GetViewType()
        {
            Type type = _setting.GetSettingType();
            type = SettingsPresentationSupport.GetValueType(type);
            if (!SettingsPresentationSupport.SupportsValueEditor(type))
                throw new NotSupportedException("Setting type not supported: " + type.Name);

            if (type == typeof(bool)) return typeof(BooleanSettingView);
            if (type == typeof(string)) return typeof(StringSettingView);
            if (type == typeof(Color)) return typeof(ColorSettingView);
            if (type == typeof(MapColorShortcuts)) return typeof(MapColorShortcutsSettingView);
            // Only int, float, decimal and double get the number editor here; any other numeric
            // type that passes the support check reaches the final exception.
            if (type == typeof(int) || type == typeof(float) || type == typeof(decimal) || type == typeof(double))
                return typeof(NumberSettingView);
            if (type.IsEnum)
                return typeof(EnumSettingView);

            throw new NotSupportedException("Setting type not supported: " + type.Name);
        }
    }
}
