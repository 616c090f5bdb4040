using TEMImage.Features.LineIntervals.Presentation.ViewModels;
using TEMImage.Shared.Types;

using TEMImage.Lang;

namespace TEMImage.Features.LineIntervals.Presentation.ViewModels;

/// <summary>
/// Builds the text shown when deleting a stored line config.
/// </summary>
public static class LineConfigDeletePrompt
{
    /// <summary>
    /// Builds the delete prompt for one line config.
    /// </summary>
    /// <param name="kind">Selected config kind.</param>
    /// <returns>Localized dialog title and message.</returns>
    public static (string Title, string Message) For(LineConfigKind kind)
    {
        // Every kind other than an imported partition gets the custom-config wording.
        return kind == LineConfigKind.ImportedPartition
            ? (Resources.LineConfig_DeleteImportedTitle, Resources.LineConfig_DeleteImportedMessage)
            : (Resources.LineConfig_DeleteCustomTitle, Resources.LineConfig_DeleteCustomMessage);
    }
}
