using TEMImage.Features.FileImport.Domain.Interfaces;
using TEMImage.Lang;
using TEMImage.Shared.Types;

namespace TEMImage.Features.FileImport.Service;

/// <summary>
/// Gets translated import progress messages.
/// </summary>
public sealed class LocalizedImportMessages : IImportMessages
{
    /// <inheritdoc />
    public string NoFilesImported => Resources.Import_NoFilesImported;

    /// <inheritdoc />
    public string ErrorsOccurred => Resources.Import_ErrorsOccurred;

    /// <inheritdoc />
    public string WarningsOccurred => Resources.Import_WarningsOccurred;

    /// <inheritdoc />
    public string StationFileUnreadable(string fileName, string reason) =>
        string.Format(Resources.Import_StationFileUnreadable, fileName, reason);

    /// <inheritdoc />
    public string ProtocolMismatch => Resources.Import_ProtocolMismatch;

    /// <inheritdoc />
    public string InstrumentTypeNotSupported(string instrumentType) =>
        string.Format(Resources.Import_InstrumentTypeNotSupported, instrumentType);

    /// <inheritdoc />
    public string FileTxOnlySkipped(string fileName) =>
        string.Format(Resources.Import_FileTxOnlySkipped, fileName);

    /// <inheritdoc />
    public string FileRxOnlySkipped(string fileName) =>
        string.Format(Resources.Import_FileRxOnlySkipped, fileName);

    /// <inheritdoc />
    public string FileRxOnlyImported(string fileName) =>
        string.Format(Resources.Import_FileRxOnlyImported, fileName);

    /// <inheritdoc />
    public string DuplicateFilesSkipped(string fileNames) =>
        string.Format(Resources.Import_DuplicateFilesSkipped, fileNames);

    /// <inheritdoc />
    public string Tem2GoMergedFileMissing(string basenames) =>
        string.Format(Resources.Import_Tem2GoMergedFileMissing, basenames);

    /// <inheritdoc />
    public string Tem2GoTxOnlyHeaderImported(string fileNames) =>
        string.Format(Resources.Import_Tem2GoTxOnlyHeaderImported, fileNames);

    /// <inheritdoc />
    public string Tem2GoLowHighMomentCurrent(string files) =>
        string.Format(Resources.Import_Tem2GoLowHighMomentCurrent, files);

    /// <inheritdoc />
    public string FilesWithTooFewDataStacksSkipped(string fileNames) =>
        string.Format(Resources.Import_FilesWithTooFewDataStacksSkipped, fileNames);
}
