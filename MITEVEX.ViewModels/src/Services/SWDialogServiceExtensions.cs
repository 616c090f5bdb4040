/*
 * Shows a confirmation dialog with a don't-show-again checkbox through either a window or an
 * overlay dialog service, optionally with custom yes and cancel texts, and returns the dialog
 * result unchanged. After the dialog closes, HandleResult may turn off a UI setting chosen by
 * name, so callers pass the name of the setting property that gates the dialog.
 */
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.DTO.Settings;
using System.Reflection;
using MITEVEX.ViewModels.ViewModels.Dialogs;

namespace MITEVEX.ViewModels.Services;

public static class SWDialogServiceExtensions
{
    /// <summary>
    /// The four overloads differ only in service type and button texts. Each awaits the dialog and
    /// then awaits HandleResult before returning, so the setting is saved before the caller
    /// continues.
    /// </summary>
    public static async Task<DialogResult> ShowOptionalConfirmationDialog(
        this IWindowDialogService service,
        string title,
        object content,
        string settingsPropertyName,
        string dontShowAgainMessage)
    {
        var dialog = new GenericDialogWithDontShowAgainViewModel(
            title,
            content,
            dontShowAgainMessage
        );

        var result = await dialog.ShowDialogAsync(service);
        await HandleResult(result, settingsPropertyName, dialog);
        return result;
    }

    public static async Task<DialogResult> ShowOptionalConfirmationDialog(
        this IOverlayDialogService service,
        string title,
        object content,
        string settingsPropertyName,
        string dontShowAgainMessage)
    {
        var dialog = new GenericDialogWithDontShowAgainViewModel(
            title,
            content,
            dontShowAgainMessage
        );

        var result = await dialog.ShowDialogAsync(service);
        await HandleResult(result, settingsPropertyName, dialog);
        return result;
    }

    public static async Task<DialogResult> ShowOptionalConfirmationDialog(
        this IWindowDialogService service,
        string title,
        object content,
        string settingsPropertyName,
        string dontShowAgainMessage,
        string yesText,
        string cancelText)
    {
        var dialog = new GenericDialogWithDontShowAgainViewModel(
            title,
            content,
            dontShowAgainMessage,
            yesText,
            cancelText
        );

        var result = await dialog.ShowDialogAsync(service);
        await HandleResult(result, settingsPropertyName, dialog);
        return result;
    }

    public static async Task<DialogResult> ShowOptionalConfirmationDialog(
        this IOverlayDialogService service,
        string title,
        object content,
        string settingsPropertyName,
        string dontShowAgainMessage,
        string yesText,
        string cancelText)
    {
        var dialog = new GenericDialogWithDontShowAgainViewModel(
            title,
            content,
            dontShowAgainMessage,
            yesText,
            cancelText
        );

        var result = await dialog.ShowDialogAsync(service);
        await HandleResult(result, settingsPropertyName, dialog);
        return result;
    }

    /// <summary>
    /// Persists the opt-out only when the user both confirmed with OK or Yes and ticked the
    /// checkbox; cancelling with the box ticked changes nothing.
    /// </summary>
    private static async Task HandleResult(
        DialogResult result,
        string settingsPropertyName,
        GenericDialogWithDontShowAgainViewModel dialog)
    {
        if ((result == DialogResult.OK || result == DialogResult.Yes)&& dialog.DontShowAgain)
        {
            try
            {
                // Works on a clone and writes it back through UpdateTo, so the settings change
                // only through the service's update call.
                var settings = DesktopServices.UISettingsService.GetUISettingsClone();
                // The property is looked up by name at run time. A misspelled name yields null,
                // and the choice is silently not saved.
                var prop = settings.GetType().GetProperty(settingsPropertyName);

                if (prop != null)
                {
                    // Writes false, so the named property must be a bool; any other type makes
                    // SetValue throw, and the catch below logs the exception.
                    prop.SetValue(settings, false);
                    await DesktopServices.UISettingsService.UpdateTo(settings);
                }
            }
            catch (Exception ex)
            {
                await MITEVEX.Utilities.GlobalServices.Logger.Error_UI(ex);
            }

        }
    }
}
