namespace TEMImage.Shared.UI.Settings;

/// <summary>Unit of the distances the map ruler shows.</summary>
public enum RulerDistanceUnit
{
    Meters = 0,
    Feet = 1,
}
