using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Features.MeanResistivityMaps.Settings;

/// <summary>
/// Remembered IDW interpolation defaults.
/// </summary>
public sealed class MeanResistivityIdwDefaults
{
    /// <summary>
    /// Power 2 gives weights of 1/d², so a station at 10 m counts four times as much as one at 20
    /// m.
    /// </summary>
    public double Power { get; set; } = 2.0;
    public double SearchRadiusMeters { get; set; } = 50.0;
    /// <summary>
    /// With the default of 1, a single station inside the search radius is enough.
    /// </summary>
    public int MinNeighbors { get; set; } = 1;
    public int MaxNeighbors { get; set; } = 16;
}

/// <summary>
/// Remembered kriging interpolation defaults.
/// </summary>
public sealed class MeanResistivityKrigingDefaults
{
    public double SearchRadiusMeters { get; set; } = 50.0;
    public int MaxNeighbors { get; set; } = 48;
}

/// <summary>
/// Persisted options for mean resistivity maps (Settings → Resistivity Maps).
/// </summary>
[AppSettingsFeature(
    FeatureName = "Resistivity Maps",
    FeatureNameKey = "Settings_MeanResistivityMapsSettings_FeatureName",
    Description = "Settings for mean resistivity map overlays on the map view",
    ConductivityFeatureNameKey = "Settings_MeanResistivityMapsSettings_ConductivityFeatureName",
    ConductivityDescriptionKey = "Settings_MeanResistivityMapsSettings_ConductivityFeatureDescription",
    Icon = "🗺️")]
public class MeanResistivityMapsSettings
{
    /// <summary>
    /// Global opacity for every resistivity map overlay layer (0–1). Shown as a slider in the app settings.
    /// </summary>
    [AppSettingValue(
        DisplayName = "Map Opacity",
        Description = "Controls the transparency of resistivity map overlays displayed on the map. This is a global setting that affects all resistivity maps.",
        ConductivityDescriptionKey = "Settings_MeanResistivityMapsSettings_Opacity_ConductivityDescription",
        UseSlider = true,
        Minimum = 0.0,
        Maximum = 1.0,
        SliderStep = 0.05,
        SliderDisplayMultiplier = 100.0,
        SliderDisplayFormat = "0'%'")]
    public double Opacity { get; set; } = 1.0;

    /// <summary>Default output grid cell size in meters prefilled in the Create Resistivity Maps dialog.</summary>
    [AppSettingValue(DeveloperSetting = true)]
    public double DefaultGridResolutionMeters { get; set; } = 10.0;

    /// <summary>Default log transform toggle in the Create Resistivity Maps dialog.</summary>
    [AppSettingValue(DeveloperSetting = true)]
    public bool DefaultUseLogTransform { get; set; } = true;

    /// <summary>True when the dialog last used IDW; false when it last used Kriging.</summary>
    [AppSettingValue(DeveloperSetting = true)]
    public bool LastUseIdw { get; set; } = true;

    /// <summary>
    /// Nested categories keep IDW and kriging values apart, so switching method in the dialog does
    /// not overwrite the other method's remembered values.
    /// </summary>
    [AppSettingsCategory(CategoryName = "Remembered IDW Defaults", DeveloperCategory = true)]
    public MeanResistivityIdwDefaults IdwDefaults { get; set; } = new();

    [AppSettingsCategory(CategoryName = "Remembered Kriging Defaults", DeveloperCategory = true)]
    public MeanResistivityKrigingDefaults KrigingDefaults { get; set; } = new();
}
