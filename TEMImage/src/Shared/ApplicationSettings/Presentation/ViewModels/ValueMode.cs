namespace TEMImage.Shared.ApplicationSettings.Presentation.ViewModels;

/// <summary>
/// Mode for how numeric settings are entered.
/// </summary>
public enum ValueMode
{
    /// <summary>
    /// Value is calculated automatically.
    /// </summary>
    Auto,

    /// <summary>
    /// Value is entered manually.
    /// </summary>
    Manual
}
