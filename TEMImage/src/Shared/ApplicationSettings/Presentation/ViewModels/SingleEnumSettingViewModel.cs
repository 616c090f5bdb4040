/*
 * Edits an enum setting through a list of localized options. The option list is built once from
 * the enum type, and SelectedEnumValue maps between the chosen option and the raw setting value. A
 * nullable enum type is unwrapped first, so its options come from the enum itself.
 */
using System.Linq;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation.Views.SingleSetting;
using TEMImage.Shared.Localization.Service;

namespace TEMImage.Shared.ApplicationSettings.Presentation.ViewModels
{
    public class SingleEnumSettingViewModel : SingleSettingViewModel
    {
        public IReadOnlyList<SettingsLocalization.EnumOption> PossibleEnumValues { get;  init; }

        public SettingsLocalization.EnumOption? SelectedEnumValue
        {
            // Finds the option whose Value equals the stored value; the result is null if the
            // setting is null or holds a value that is not in the list.
            get => PossibleEnumValues.FirstOrDefault(option => Equals(option.Value, Value));
            // Clearing the selection writes null into the setting.
            set => Value = value?.Value;
        }

        public SingleEnumSettingViewModel(ISetting setting, string displayName, string description, Type enumType) 
            : base(setting, displayName, description)
        {
            Type enumTypeOrUnderlying = Nullable.GetUnderlyingType(enumType) ?? enumType;
            PossibleEnumValues = SettingsLocalization.GetEnumOptions(enumTypeOrUnderlying);

            _setting.PropertyChanged += (_, args) =>
            {
                // An empty or null property name means all properties changed, so the selection is
                // refreshed in that case too; without this, the bound selection would not follow
                // value changes made elsewhere.
                if (string.IsNullOrEmpty(args.PropertyName) || args.PropertyName == nameof(Value))
                    OnPropertyChanged(nameof(SelectedEnumValue));
            };
        }

        /// <summary>
        /// Enum settings always use the enum view, without the type checks in the base method.
        /// </summary>
        public override Type GetViewType()
        {
            return typeof (EnumSettingView);
        }
    }
}
