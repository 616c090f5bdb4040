/*
 * Presents one numeric setting as a choice between a manual value and an automatic or preset mode.
 * A stored value above zero means manual, and zero, null or anything that won't convert means
 * automatic. When a mode setting is given, it holds the chosen preset. The value setting, the
 * optional mode setting and the numeric editor are all watched, so every derived property is
 * raised together through RaiseStateChanged. Instances come from ForAutoManual or ForPreset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation.Views.SingleSetting;
using SettingsLoc = TEMImage.Shared.Localization.Service.SettingsLocalization;

namespace TEMImage.Shared.ApplicationSettings.Presentation.ViewModels;

public sealed class ManualValueSettingViewModel : ObservableObject, ISettingViewModel
{
    private readonly ISetting? _modeSetting;
    private readonly ISetting _valueSetting;
    private readonly Type _storedValueType;
    private readonly bool _valueIsNullable;
    private readonly double _manualDefault;
    private Func<object?, double?>? _presetValue;
    private double? _autoValue;
    /// <summary>
    /// The manual value kept when the user switches away from Manual, so that switching back
    /// restores it.
    /// </summary>
    private double? _lastManualValue;

    private ManualValueSettingViewModel(ISetting valueSetting, SingleNumericSettingViewModel valueEditor, string displayName, string? description, ISetting? modeSetting, IReadOnlyList<SettingsLoc.EnumOption> modes, double manualDefault)
    {
        _valueSetting = valueSetting;
        // For a nullable setting, automatic is stored as null; otherwise it is stored as zero of
        // the underlying type.
        _valueIsNullable = Nullable.GetUnderlyingType(valueSetting.GetSettingType()) is not null;
        _storedValueType = Nullable.GetUnderlyingType(valueSetting.GetSettingType()) ?? valueSetting.GetSettingType();
        _modeSetting = modeSetting;
        _manualDefault = manualDefault;
        ValueEditor = valueEditor;
        DisplayName = displayName;
        Description = description;
        Modes = modes;
        // A preset pair is named after its mode setting.
        SettingName = (modeSetting ?? valueSetting).GetSettingName();

        // Outside changes to either setting raise all derived properties again.
        _valueSetting.PropertyChanged += (_, _) => RaiseStateChanged();
        if (_modeSetting is not null)
        {
            _modeSetting.PropertyChanged += (_, _) => RaiseStateChanged();
        }

        ValueEditor.PropertyChanged += OnValueEditorPropertyChanged;
    }

    public string DisplayName { get; }
    public string? Description { get; }
    public string SettingName { get; }
    public SingleNumericSettingViewModel ValueEditor { get; }
    public IReadOnlyList<SettingsLoc.EnumOption> Modes { get; }
    public bool IsPreset => _modeSetting is not null;
    public string DisplayLabel => IsPreset ? DisplayName : ValueEditor.DisplayLabel;

    public bool IsManual
    {
        get
        {
            var current = ToDouble(_valueSetting.Value);
            // Null, zero, negative and unconvertible values all count as automatic.
            return current is > 0d;
        }
    }

    public SettingsLoc.EnumOption? SelectedMode
    {
        get
        {
            // Manual wins when the value is positive; otherwise the preset in the mode setting,
            // otherwise Auto. The result is null when no option in Modes matches.
            var mode = (object?)(IsManual ? ValueMode.Manual : IsPreset ? _modeSetting!.Value : ValueMode.Auto);
            return Modes.FirstOrDefault(option => Equals(option.Value, mode));
        }
        set
        {
            if (value is null)
            {
                return;
            }

            if (Equals(value.Value, ValueMode.Manual))
            {
                if (!IsManual)
                {
                    // Restore order is the last manual value, then the current automatic or preset
                    // value, then the configured default.
                    StoreValue(_lastManualValue ?? EffectiveValue ?? DefaultManualValue());
                }
            }
            else
            {
                if (IsManual)
                {
                    // Example: a double? setting holds 2.5 and the user picks a preset. 2.5 is
                    // kept here and null is stored, and picking Manual again writes 2.5 back.
                    _lastManualValue = ToDouble(_valueSetting.Value);
                    StoreAutomatic();
                }

                // The mode is written after the value is cleared, so IsManual is already false
                // when the mode setting raises its change.
                if (IsPreset && !Equals(_modeSetting!.Value, value.Value))
                {
                    _modeSetting.Value = value.Value;
                }
            }

            RaiseStateChanged();
        }
    }

    /// <summary>
    /// Null in manual mode. For presets, the provider maps the current mode to a number and gives
    /// null until SetPresetValueProvider has run.
    /// </summary>
    public double? EffectiveValue => IsManual ? null : IsPreset ? _presetValue?.Invoke(_modeSetting!.Value) : _autoValue;

    public string EffectiveValueText
    {
        get
        {
            if (EffectiveValue is not { } value)
            {
                return string.Empty;
            }

            return value.ToString(ValueEditor.FormatString, ValueEditor.NumberFormat);
        }
    }

    public object? ManualEditValue
    {
        get => IsManual ? ValueEditor.Value : null;
        set
        {
            // Writes are ignored while the setting is automatic unless the editor has focus. Only
            // values that convert to a positive number are passed on.
            if (!IsManual && !ValueEditor.IsFocused)
            {
                return;
            }

            if (ToDouble(value) is > 0)
            {
                ValueEditor.Value = value;
            }
        }
    }

    public object? Value
    {
        get => _valueSetting.Value;
        set => _valueSetting.Value = value;
    }

    /// <summary>
    /// Editor errors count only in manual mode, since the editor is inactive otherwise.
    /// </summary>
    public bool HasValidationErrors => IsManual && ValueEditor.HasValidationErrors;
    public Type GetViewType() => typeof(ManualValueSettingView);

    public static ManualValueSettingViewModel ForAutoManual(
        ISetting valueSetting,
        SingleNumericSettingViewModel valueEditor,
        string displayName,
        string? description,
        double manualDefault) =>
        new(valueSetting, valueEditor, displayName, description, null, SettingsLoc.GetEnumOptions(typeof(ValueMode)), manualDefault);

    public static ManualValueSettingViewModel ForPreset(
        ISetting modeSetting,
        Type enumType,
        ISetting valueSetting,
        SingleNumericSettingViewModel valueEditor,
        string displayName,
        string? description,
        double manualDefault)
    {
        // Manual is appended after the enum's own options, so the preset order is kept.
        var modes = SettingsLoc.GetEnumOptions(enumType)
            .Append(new SettingsLoc.EnumOption(ValueMode.Manual, SettingsLoc.GetEnumDisplayName(typeof(ValueMode), ValueMode.Manual)))
            .ToList();
        return new(valueSetting, valueEditor, displayName, description, modeSetting, modes, manualDefault);
    }

    public void SetAutoValue(double? value)
    {
        _autoValue = value;
        RaiseStateChanged();
    }

    public void SetPresetValueProvider(Func<object?, double?> presetValue)
    {
        _presetValue = presetValue;
        RaiseStateChanged();
    }

    public void RefreshEffectiveValue() => RaiseStateChanged();

    private double DefaultManualValue()
    {
        if (!double.IsNaN(_manualDefault))
        {
            return _manualDefault;
        }

        // With a NaN default, the editor minimum is used when it is positive and not
        // decimal.MaxValue. For example, a minimum of 0 gives 1 and a minimum of 0.5 gives 0.5.
        return ValueEditor.Minimum is > 0 and not decimal.MaxValue ? (double)ValueEditor.Minimum : 1d;
    }

    /// <summary>
    /// Converts to the underlying type. For an int setting, 2.5 becomes 2 because Convert rounds
    /// halves to even.
    /// </summary>
    private void StoreValue(double value) => _valueSetting.Value = Convert.ChangeType(value, _storedValueType);
    private void StoreAutomatic() => _valueSetting.Value = _valueIsNullable ? null : Convert.ChangeType(0, _storedValueType);

    /// <summary>
    /// Passes editor changes on under this view model's own property names.
    /// </summary>
    private void OnValueEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SingleNumericSettingViewModel.HasValidationErrors))
        {
            OnPropertyChanged(nameof(HasValidationErrors));
        }
        else if (e.PropertyName == nameof(SingleNumericSettingViewModel.Value))
        {
            OnPropertyChanged(nameof(ManualEditValue));
        }
    }

    private static double? ToDouble(object? value)
    {
        try
        {
            // Returns null instead of throwing, so an unparsable string or an out-of-range value
            // reads as automatic.
            return value is null ? null : Convert.ToDouble(value);
        }
        catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException)
        {
            return null;
        }
    }

    private void RaiseStateChanged()
    {
        // Every property here derives from the same settings, so all of them are raised on any
        // change.
        OnPropertyChanged(nameof(SelectedMode));
        OnPropertyChanged(nameof(IsManual));
        OnPropertyChanged(nameof(EffectiveValue));
        OnPropertyChanged(nameof(EffectiveValueText));
        OnPropertyChanged(nameof(ManualEditValue));
        OnPropertyChanged(nameof(HasValidationErrors));
        OnPropertyChanged(nameof(Value));
    }
}
