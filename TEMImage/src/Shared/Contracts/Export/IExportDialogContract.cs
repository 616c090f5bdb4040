/*
 * Opens the data export or model export dialog; both the owner window and the project id are
 * optional and default to null.
 */
using Avalonia.Controls;

namespace TEMImage.Shared.Contracts.Export;

public interface IExportDialogContract
{
    Task ShowDataExportAsync(Window? owner = null, long? projectId = null);
    Task ShowModelExportAsync(Window? owner = null, long? projectId = null);
}
