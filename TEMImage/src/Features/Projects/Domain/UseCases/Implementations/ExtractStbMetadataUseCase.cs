/*
 * Reads transmitter and processing metadata from a .stb file in a folder using STBReaderNET. It
 * returns null when the path is blank or missing, when no .stb file exists, or when opening or
 * parsing throws, and each case is logged if a logger was supplied. Otherwise it returns a tuple
 * whose members are each null when the matching header section is absent.
 */
using Microsoft.Extensions.Logging;
using System.IO;
using System.Linq;
using TEMImage.Features.Projects.Domain.UseCases.Interfaces;
using STBReaderNET.STB;

namespace TEMImage.Features.Projects.Domain.UseCases.Implementations;

public class ExtractStbMetadataUseCase : IExtractStbMetadataUseCase
{
    /// <summary>
    /// Optional: every log call uses ?. so the class works without a logger.
    /// </summary>
    private readonly ILogger<ExtractStbMetadataUseCase>? _logger;

    public ExtractStbMetadataUseCase(ILogger<ExtractStbMetadataUseCase>? logger = null)
    {
        _logger = logger;
    }

    public async Task<(double? LmNoLoop, double? LmArea, double? Freq, double? LmCurrent, double? HmCurrent)?> ExecuteAsync(string? folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            _logger?.LogWarning("Folder path is invalid or does not exist: {FolderPath}", folderPath);
            return null;
        }

        // Find .stb file
        string? stbFile = Directory.EnumerateFiles(folderPath, "*.stb").FirstOrDefault();
        // Only the first file the enumeration yields is read; with several .stb files, the choice
        // follows the file system's enumeration order.
        if (stbFile == null)
        {
            _logger?.LogWarning("No .stb files found in folder: {FolderPath}", folderPath);
            return null;
        }

        try
        {
            // FileShare.Read lets other readers open the file during parsing, and the using
            // declaration closes the stream when the try block exits.
            using var stream = new FileStream(stbFile, FileMode.Open, FileAccess.Read, FileShare.Read);
            var stbData = STBFile.Read(stream);

            // The int turn count is widened to double, and a missing RxTxSpecs section gives null.
            var lmNoLoop = stbData.Header.RxTxSpecs?.TxLoop_NTurns is int n ? (double)n : (double?)null;
            // Loop area is the product of the X and Y side lengths, so 40 by 40 gives 1600. It is
            // null only when RxTxSpecs is missing.
            var lmArea = stbData.Header.RxTxSpecs is { } rxTx ? (double?)(rxTx.TxLoop_XYLength.X * rxTx.TxLoop_XYLength.Y) : (double?)null;
            var freq = stbData.Header.Processing?.UniStd;
            var lmCurrent = stbData.Header.RxTxSpecs?.LM_Tx_TargetCurrent;
            var hmCurrent = stbData.Header.RxTxSpecs?.HM_Tx_TargetCurrent;

            return (lmNoLoop, lmArea, freq, lmCurrent, hmCurrent);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to extract STB metadata from {FilePath}", stbFile);
            return null;
        }
    }
}
