/*
 * Supplies import result texts. Fixed messages are properties, and messages that need details are
 * methods taking strings. Parameters with plural names, such as fileNames or basenames, take one
 * string that is already joined.
 */
namespace TEMImage.Features.FileImport.Domain.Interfaces;

public interface IImportMessages
{
    string NoFilesImported { get; }
    string ErrorsOccurred { get; }
    string WarningsOccurred { get; }
    string StationFileUnreadable(string fileName, string reason);
    string ProtocolMismatch { get; }
    string InstrumentTypeNotSupported(string instrumentType);
    string FileTxOnlySkipped(string fileName);
    string FileRxOnlySkipped(string fileName);
    string FileRxOnlyImported(string fileName);
    string DuplicateFilesSkipped(string fileNames);
    string Tem2GoMergedFileMissing(string basenames);
    string Tem2GoTxOnlyHeaderImported(string fileNames);
    string Tem2GoLowHighMomentCurrent(string files);
    string FilesWithTooFewDataStacksSkipped(string fileNames);
}
