using TEMImage.Shared.ApplicationSettings.Attributes;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Contracts.DataStacking;

/// <summary>
/// Returns the value together with its settings attribute so a caller can read the attribute's
/// metadata alongside the current number.
/// </summary>
public interface IDataStackingSettingsContract
{
    /// <summary>
    /// Gets the distance threshold for signed delta time calculation.
    /// </summary>
    /// <returns>Tuple containing the threshold value and attribute</returns>
    (double Value, AppSettingValueAttribute Attribute) GetDistanceThreshold();
}
