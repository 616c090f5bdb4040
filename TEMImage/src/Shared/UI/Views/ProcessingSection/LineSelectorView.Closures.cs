using System;

namespace TEMImage.Shared.UI.Views.ProcessingSection;

public partial class LineSelectorView
{
    /// <summary>
    /// The deferred resources and item templates the code-built layout asks for: the distance link
    /// brush per theme, and the project, section and inversion items.
    /// </summary>
    private static class XamlClosure_59
    {
        public static object Build_1(IServiceProvider? serviceProvider) => CreatePrimaryAccentBrush();

        public static object Build_2(IServiceProvider? serviceProvider) => CreateSecondaryAccentBrush();

        public static object Build_3(IServiceProvider? serviceProvider) => BuildNameText();

        public static object Build_4(IServiceProvider? serviceProvider) => BuildIdentifierText();

        public static object Build_5(IServiceProvider? serviceProvider) => BuildTrimmedNameText();
    }
}
