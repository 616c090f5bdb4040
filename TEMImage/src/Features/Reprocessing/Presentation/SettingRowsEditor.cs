using Avalonia.Controls;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation;

namespace TEMImage.Features.Reprocessing.Presentation;

/// <summary>
/// Feature-local wrapper around the shared settings-editor factory.
/// Builds label + input rows for the given settings tree.
/// </summary>
public static class SettingRowsEditor
{
    /// <summary>
    /// Passes every argument straight through to the shared generator, so defaults here (12-point
    /// font, no fixed input width, nothing ignored) apply whenever a caller omits them.
    /// </summary>
    public static Control Build(
        ISetting root,
        Type type,
        bool developer,
        string[]? ignore = null,
        double fontSize = 12,
        int? inputWidth = null)
        => SettingsEditorGenerator.BuildLabelInputRows(
            root, type, developer, ignore, fontSize, inputWidth);
}
