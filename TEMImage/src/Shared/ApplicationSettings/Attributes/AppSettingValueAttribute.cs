using System;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.ApplicationSettings.Attributes;

[AttributeUsage(AttributeTargets.Property)]
public class AppSettingValueAttribute : Attribute
{
    public string? DisplayName { get; init; }
    public string? Description { get; init; }
    public string? DisplayNameKey { get; init; }
    public string? DescriptionKey { get; init; }
    public bool DeveloperSetting { get; init; }
    public bool Toggleable { get; init; }

    public bool AutoManual { get; init; }

    public string? ManualValueProperty { get; init; }

    /// <summary>
    /// NaN means no manual default is set.
    /// </summary>
    public double ManualDefault { get; init; } = double.NaN;
    /// <summary>
    /// The defaults of double.MinValue and double.MaxValue leave the value unbounded.
    /// </summary>
    public double Minimum { get; init; } = double.MinValue;
    public double Maximum { get; init; } = double.MaxValue;

    /// <summary>
    /// Number of decimal digits shown when editing this value.
    /// </summary>
    public int Decimals { get; init; } = -1;

    /// <summary>
    /// If this is an object property, indicates that the property should be shown as a keyboard gesture.
    /// </summary>
    public bool KeyGesture { get; init; } = false;

    /// <summary>
    /// If true, edit this numeric value with a slider.
    /// </summary>
    public bool UseSlider { get; init; }

    /// <summary>
    /// Step size of the slider.
    /// </summary>
    public double SliderStep { get; init; } = 0.01;

    /// <summary>
    /// Multiplier and format used when displaying the slider value.
    /// </summary>
    public double SliderDisplayMultiplier { get; init; } = 1.0;
    /// <summary>
    /// Slider values are shown as value × SliderDisplayMultiplier formatted with this format. For
    /// example, 0.25 × 100 with "F0" shows as "25".
    /// </summary>
    public string SliderDisplayFormat { get; init; } = "G";

    /// <summary>
    /// If true, display this fraction-valued property as a percentage in generic property editors.
    /// </summary>
    public bool DisplayAsPercent { get; init; }

    /// <summary>
    /// Multiplier used when displaying a percentage.
    /// </summary>
    public double PercentScale { get; init; } = 100.0;

    /// <summary>
    /// Marks a model value. The conductivity keys are alternative labels to use when the unit is
    /// conductivity.
    /// </summary>
    public bool IsModelValue { get; init; }
    public string? ConductivityDisplayNameKey { get; init; }
    public string? ConductivityDescriptionKey { get; init; }

}
