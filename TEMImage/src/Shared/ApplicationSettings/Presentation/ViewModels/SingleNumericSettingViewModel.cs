using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using TEMImage.Lang;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation.Views.SingleSetting;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Localization;
using TEMImage.Shared.Localization.Service;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.ApplicationSettings.Presentation.ViewModels
{
    public partial class SingleNumericSettingViewModel : SingleSettingViewModel
    {
        [ObservableProperty]
        private bool _isFocused;

        /// <summary>
        /// The number format-based info about how to parse the users input text.
        /// </summary>
        public NumberStyles ParsingNumberStyle { get;  init; }
        public string FormatString { get; init; }
        public decimal Maximum { get; init; }
        public decimal Minimum { get; init; }
        public decimal Step { get; init; }
        public double SliderStep { get => (double)Step; }
        public NumberFormatInfo NumberFormat { get; init; } = NumberFormatInfo.InvariantInfo;
        public string RangeHint
        {
            get
            {
                // decimal.MinValue and decimal.MaxValue act as "no bound" markers, set by the
                // constructor when a limit is outside the decimal range.
                bool hasMinimum = Minimum != decimal.MinValue;
                bool hasMaximum = Maximum != decimal.MaxValue;

                return (hasMinimum, hasMaximum) switch
                {
                    (true, true) => string.Format(SettingsLocalization.Resolve("Settings_NumericRange", "Range: {0} - {1}"), Minimum, Maximum),
                    (false, true) => string.Format(SettingsLocalization.Resolve("Settings_NumericRangeMax", "Max. {0}"), Maximum),
                    (true, false) => string.Format(SettingsLocalization.Resolve("Settings_NumericRangeMin", "Min. {0}"), Minimum),
                    (false, false) => string.Empty
                };
            }
        }
        public bool HasRestrictedRange => Minimum != decimal.MinValue || Maximum != decimal.MaxValue;
        public bool ShowRangeHint => IsFocused && HasRestrictedRange;

        /// <summary>
        /// If the setting should be displayed with a slider.
        /// The slider will be only displayed if this option is set to true and the <see cref="SingleSettingViewModel.IsNullable"/> property is not.
        /// </summary>
        public bool UseSlider { get; init; }
        /// <summary>
        /// A nullable setting cannot be left empty with a slider, so it always falls back to a
        /// number input.
        /// </summary>
        public bool ShowSlider => UseSlider && !IsNullable;
        public bool UseCompactEditor { get; set; } = false;
        public bool ShowDefaultNumberInput => !ShowSlider && !UseCompactEditor;
        public bool ShowCompactNumberInput => !ShowSlider && UseCompactEditor;
        public bool AllowSpin { get; set; } = false;
        public bool ShowButtonSpinner { get; set; } = false;
        public double CompactEditorWidth { get; set; } = 80;

        /// <summary>
        /// How much the slider value is shown. E.g. "x 100" will show a slider value of 0.25 as 25.
        /// The actual slider value stays the same independent of this multiplier.
        /// </summary>
        public double SliderDisplayMultiplier { get; init; }
        /// <summary>
        /// Format string for the slider value display. For some examples see https://learn.microsoft.com/en-us/dotnet/standard/base-types/standard-numeric-format-strings
        /// "G" (standard format by system) is the default.
        /// </summary>
        public string SliderDisplayFormat { get; init; }

        /// <summary>
        /// True when the setting is displayed (and entered) as a percentage. In that case <see cref="Minimum"/>, <see cref="Maximum"/> and <see cref="Step"/> are already scaled by the percent scale, and the displayed label carries a trailing "(%)".
        /// </summary>
        public bool IsPercent => _displayAsPercent;
        /// <summary>
        /// True when the backing value is a model unit (<see cref="ModelUnit"/>). In that case the displayed label appends the unit's symbol.
        /// </summary>
        public bool IsModelValue { get; }
        public ModelUnit DisplayUnit { get; }

        /// <summary>
        /// True when a resistivity model value is shown and entered as the conductivity, while what ends up in the settings is the matching resistivity.
        /// </summary>
        private bool IsReciprocal => IsModelValue && DisplayUnit == ModelUnit.Conductivity;

        public string DisplayLabel => IsPercent ? DisplayName + " (%)" : IsModelValue ? ModelUnitLabels.WithSymbol(DisplayName, DisplayUnit) : DisplayName;

        /// <summary>
        /// The value of the Setting ready to display in the slider.
        /// </summary>
        public string DisplayValue
        {
            get
            {
                if (Value == null)
                    return string.Empty;

                try
                {
                    // For example, a value of 0.25 with multiplier 100 and format "G" shows "25".
                    // Only the text changes; the slider keeps 0.25.
                    double dVal = Convert.ToDouble(Value) * SliderDisplayMultiplier;
                    return dVal.ToString(SliderDisplayFormat, CultureInfo.InvariantCulture);
                }
                catch
                {
                    // Reached when the value is not convertible to double; the raw text is shown
                    // instead.
                    return Value?.ToString() ?? string.Empty;
                }
            }
        }

        /// <summary>
        /// The value of the setting.
        /// </summary>
        /// <exception cref="ArgumentException">Thrown when trying to set the value to a value that cannot be converted to the proper number type or when trying to set the value to null when the Setting is not nullable.</exception>
        public new object? Value
        {
            get
            {
                // An empty setting stays empty in every display mode.
                if (_setting.Value == null) return null;

                try
                {
                    Type actualUnderlyingType = Nullable.GetUnderlyingType(_type) ?? _type;

                    // Resistivity is stored on disk, but it is edited here as the conductivity the user recognises.
                    if (IsReciprocal)
                    {
                        // Conductivity is computed from the stored resistivity. A NaN result is
                        // shown as empty instead of being passed to ChangeType.
                        double ohmMetres = ModelUnitConversion.ToDisplay(Convert.ToDouble(_setting.Value), ModelUnit.Conductivity);
                        return double.IsNaN(ohmMetres) ? null : Convert.ChangeType(ohmMetres, actualUnderlyingType);
                    }

                    // For example, a stored 0.25 with scale 100 is shown as 25.
                    if (_displayAsPercent)
                        return Convert.ChangeType(Convert.ToDouble(_setting.Value) * _percentScale, actualUnderlyingType);

                    return Convert.ChangeType(_setting.Value, actualUnderlyingType);
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                try
                {
                    Type? underlyingType = Nullable.GetUnderlyingType(_type);

                    // A nullable setting that is currently empty and not being edited keeps its
                    // empty state. The incoming value is not stored; only the empty state is
                    // validated.
                    if (underlyingType != null && _setting?.Value == null && value != null && !IsFocused)
                    {
                        ValidateValue(null);
                        return;
                    }

                    // null is written only to nullable settings. A non-nullable setting keeps its
                    // previous value, and ValidateValue(null) below reports the required-field
                    // error.
                    if (value == null)
                    {
                        if (underlyingType != null)
                            _setting.Value = value;
                    }
                    else if (!IsShownValue(value))
                    {
                        if (IsReciprocal)
                        {
                            StoreConductivity(Convert.ToDouble(value), underlyingType ?? _type);
                        }
                        else
                        {
                            // A negative _decimals means no rounding. AwayFromZero turns 2.5 into
                            // 3, where the default banker's rounding would give 2.
                            object converted = value;
                            if (_decimals >= 0)
                                converted = Math.Round(Convert.ToDouble(converted), _decimals, MidpointRounding.AwayFromZero);

                            // Undoes the percent scaling, so an entry of 25 with scale 100 is
                            // stored as 0.25.
                            if (_displayAsPercent)
                                converted = Convert.ToDouble(converted) / _percentScale;

                            _setting.Value = Convert.ChangeType(converted, underlyingType ?? _type);
                        }
                    }

                    // Validation runs on the entered display value, because Minimum and Maximum
                    // are held in display units (percent-scaled or conductivity).
                    ValidateValue(value);

                    OnPropertyChanged(nameof(DisplayValue));
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Takes a conductivity as the user entered it, and stores it as the resistivity the rest of the application works with.
        /// </summary>
        private void StoreConductivity(double conductivity, Type storedType)
        {
            // Zero, negative or non-finite conductivities have no resistivity; the setting keeps
            // its previous value and validation reports the range error.
            if (!double.IsFinite(conductivity) || conductivity <= 0)
                return;

            double ohmMetres = ModelUnitConversion.FromDisplay(conductivity, ModelUnit.Conductivity);
            _setting.Value = Convert.ChangeType(ohmMetres, storedType);
        }

        /// <summary>
        /// Compares the value that will be entered with the current value by comparing the displayed value. 
        /// This prevents unnecessary changes to the backing property.
        /// </summary>
        /// <param name="value">The new value.</param>
        /// <returns>True if the current value is the same as the value that will be entered.</returns>
        private bool IsShownValue(object value)
        {
            // Compares in display units, because both sides come from the Value getter's scale.
            object? shownValue = Value;
            if (shownValue == null) return false;

            // An exact decimal comparison comes first, so values differing beyond the format's
            // digits still count as a change.
            if (TryToDecimal(shownValue, out decimal shownDecimal) && TryToDecimal(value, out decimal newDecimal) && shownDecimal == newDecimal)
                return true;

            // Floats above decimal range or full-precision decimals can overflow the decimal conversion.
            return Convert.ToDouble(shownValue).ToString(FormatString, NumberFormat) == Convert.ToDouble(value).ToString(FormatString, NumberFormat);
        }

        private static bool TryToDecimal(object value, out decimal result)
        {
            try
            {
                // Only overflow is caught here. Other conversion failures propagate to the
                // caller's catch.
                result = Convert.ToDecimal(value);
                return true;
            }
            catch (OverflowException)
            {
                result = default;
                return false;
            }
        }

        [ObservableProperty]
        private string _validationErrorMessage = string.Empty;

        private Type _type;
        private readonly bool _displayAsPercent;
        private readonly double _percentScale;
        private readonly int _decimals;

        public SingleNumericSettingViewModel(ISetting setting, string displayName, string description, Type type,
            double minimum = double.MinValue, double maximum = double.MaxValue, decimal step = 1, bool useSlider = false, double sliderDisplayMultiplier = 1, string sliderDisplayFormat = "G", bool displayAsPercent = false, double percentScale = 100, bool isModelValue = false, ModelUnit displayUnit = ModelUnit.Resistivity, int decimals = -1) 
            : base(setting, displayName, description)
        {
            // Model values use the reciprocal conversion, which combines with neither percent
            // scaling nor non-positive bounds.
            if (isModelValue)
            {
                if (displayAsPercent)
                    throw new ArgumentException("A model value cannot also be displayed as a percentage.", nameof(displayAsPercent));

                // Written as negations so that a NaN minimum or maximum is rejected too.
                if (!(minimum > 0) || !(maximum < (double)decimal.MaxValue))
                    throw new ArgumentException("A model value needs a positive minimum and a finite maximum.", nameof(minimum));
            }

            _type = type;
            _displayAsPercent = displayAsPercent;
            _percentScale = percentScale;
            _decimals = -1;
            IsModelValue = isModelValue;
            DisplayUnit = isModelValue ? displayUnit : ModelUnit.Resistivity;
            // Casting a double outside the decimal range to decimal throws, so such limits become
            // the "no bound" markers.
            if (maximum < (double)decimal.MaxValue)
                Maximum = (decimal)maximum;
            else
                Maximum = decimal.MaxValue;
            if (minimum > -(double)decimal.MaxValue)
                Minimum = (decimal)minimum;
            else
                Minimum = decimal.MinValue;
            Step = step;

            // For example, a range of 0 to 1 with step 0.01 and scale 100 becomes 0 to 100 with
            // step 1. Unbounded ends stay unbounded.
            if (displayAsPercent)
            {
                // Range and step follow the percent scale so the slider can still sweep the full range.
                if (Maximum != decimal.MaxValue) Maximum *= (decimal)percentScale;
                if (Minimum != decimal.MinValue) Minimum *= (decimal)percentScale;
                Step *= (decimal)percentScale;
            }

            // A resistivity model is stored as a resistivity but shown as the conductivity the user recognises,
            // so its range is converted along.
            if (IsReciprocal)
            {
                // Converted from the original double limits. Percent mode is excluded for model
                // values, so no scaled limits are involved.
                var (min, max) = ModelUnitConversion.ToDisplayRange(minimum, maximum, ModelUnit.Conductivity);
                Minimum = ToDisplayBound(min);
                Maximum = ToDisplayBound(max);
            }

            UseSlider = useSlider;
            SliderDisplayMultiplier = sliderDisplayMultiplier;
            SliderDisplayFormat = sliderDisplayFormat;

            ParsingNumberStyle = NumberStyles.Float;
            FormatString = "G";
            // Nullable<T> is reduced to T so the type code identifies the number kind.
            type = Nullable.GetUnderlyingType(type) ?? type;
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    ParsingNumberStyle = NumberStyles.Integer;
                    FormatString = "N0";
                    break;
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    ParsingNumberStyle = NumberStyles.Float;
                    // decimals 2 gives "0.##", 0 gives "0", and a negative value gives "G9".
                    // Rounding on entry applies only to these floating types.
                    FormatString = decimals > 0 ? "0." + new string('#', decimals) : decimals == 0 ? "0" : "G9";
                    _decimals = decimals;
                    break;
                default:
                    throw new ArgumentException("Unknown numeric type: " + type.Name);
            }

            // An integer type could not hold a converted conductivity or resistivity.
            if (isModelValue && ParsingNumberStyle == NumberStyles.Integer)
                throw new ArgumentException("A model value must be a floating-point setting: " + type.Name, nameof(type));
        }

        /// <summary>
        /// Closest decimal (rounded to 10 significant digits) to a display bound; bounds beyond the decimal range become <see cref="decimal.MaxValue"/>.
        /// </summary>
        private static decimal ToDisplayBound(double value)
        {
            // Bounds at or beyond the decimal range would make the cast throw, so they become the
            // "no bound" marker.
            if (value >= (double)decimal.MaxValue)
                return decimal.MaxValue;

            // Rounding to 10 significant digits keeps a long double expansion out of the range
            // hint.
            return (decimal)ModelUnitConversion.RoundToSignificantDigits(value, 10);
        }

        private void ValidateValue(object? value)
        {
            bool validationError = false;
            if (value == null && !IsNullable)
            {
                validationError = true;
                ValidationErrorMessage = Resources.Settings_RequiredField;
            }
            else if (value != null)
            {
                try
                {
                    decimal actualValue = Convert.ToDecimal(value);
                    // Model values must also be strictly positive, whatever the range allows.
                    if (actualValue < Minimum || actualValue > Maximum || (IsModelValue && actualValue <= 0))
                    {
                        validationError = true;
                        ValidationErrorMessage = string.Format(Resources.Settings_MinMaxField, Minimum, Maximum);
                    }
                }
                catch
                {
                    // The string setting converter itself should already prevent non-number values from being set
                    validationError = true;
                    ValidationErrorMessage = Resources.Settings_RequiredFieldNumeric;
                }
            }

            // Change notifications are raised only when the error state flips.
            if (ValidationError != validationError)
            {
                ValidationError = validationError;
                OnPropertyChanged(nameof(ValidationError));
                OnPropertyChanged(nameof(ValidationErrorMessage)); //Required for some reason though C# also says it would be enough to simply ignore this line
                OnPropertyChanged(nameof(BorderBrush));
                OnPropertyChanged(nameof(HasValidationErrors));
            }
        }

        /// <summary>
        /// ShowRangeHint depends on focus, so the hint appears and disappears as the editor gains
        /// and loses focus.
        /// </summary>
        partial void OnIsFocusedChanged(bool value)
        {
            OnPropertyChanged(nameof(ShowRangeHint));
        }
    }
}
