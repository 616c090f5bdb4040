/*
 * Maps the language setting to a culture: Chinese gives zh-Hans and every other value gives
 * neutral English.
 */
using System.Globalization;

namespace TEMImage.Shared.Localization.Settings;

public static class AppLanguageExtensions
{
    public static CultureInfo ToCultureInfo(this AppLanguage language) => language switch
    {
        AppLanguage.Chinese => new CultureInfo("zh-Hans"),
        _ => new CultureInfo("en"),
    };
}
