namespace TEMImage.Shared.UI.Settings;

/// <summary>Theme choice: follow the system (the default), or force light or dark.</summary>
public enum ThemePreference
{
    System = 0,
    Light = 1,
    Dark = 2,
}
