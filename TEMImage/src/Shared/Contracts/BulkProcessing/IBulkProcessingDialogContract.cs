namespace TEMImage.Shared.Contracts.BulkProcessing;

/// <summary>
/// Cross-feature interface that allows the System tree context menu to open
/// the bulk processing dialog without a direct dependency on the Presentation layer.
/// </summary>
public interface IBulkProcessingDialogContract
{
    /// <summary>
    /// Opens the bulk processing dialog. Returns when the user closes the dialog.
    /// </summary>
    Task ShowAsync(CancellationToken ct = default);
}
