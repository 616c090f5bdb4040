using System.Reflection;
using TEMImage.Shared.Localization.Service;

namespace TEMImage.Tests;

public class LangResourcesTests
{
    /// <summary>Every text the program names has a value, so no label, menu or message is blank.</summary>
    [Fact]
    public void Every_text_key_the_program_names_has_a_value()
    {
        var keys = typeof(TEMImage.Lang.Resources)
            .GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Where(p => p.PropertyType == typeof(string))
            .ToList();

        Assert.True(keys.Count > 1000);
        var missing = keys.Where(p => p.GetValue(null) is null).Select(p => p.Name).ToList();
        Assert.Empty(missing);
        var blank = keys.Where(p => (string)p.GetValue(null)! == string.Empty).Select(p => p.Name).OrderBy(n => n).ToList();
        Assert.Equal(["Startup_UserGuideUrl"], blank);
    }

    /// <summary>The localization service formats a text with its arguments and shows an unknown key as itself.</summary>
    [Fact]
    public void Localization_service_formats_texts_and_shows_unknown_keys()
    {
        var localization = new ResxLocalizationService();

        Assert.Equal("TEMImage - C:/data/survey.tiw", localization.GetString("App_TitleWithWorkspace", "C:/data/survey.tiw"));
        Assert.Equal("File", localization["Menu_File"]);
        Assert.Equal("No_Such_Key", localization["No_Such_Key"]);
    }
}
