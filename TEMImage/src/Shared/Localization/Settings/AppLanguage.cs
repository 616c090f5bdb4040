namespace TEMImage.Shared.Localization.Settings;

/// <summary>Languages the program can be shown in.</summary>
public enum AppLanguage
{
    English = 0,
    Chinese = 1,
}
