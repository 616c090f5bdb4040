using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Utilities.FilePathService;

namespace MITEVEX.Engine.Algos.Execution;

/// <summary>
/// Where each algo is kept between sessions: one cache file and one log file per algo in the algo
/// cache folder, both named by creation time, symbol, algo and Guid, and an index of the cached
/// algos' overviews.
/// </summary>
public static class ExecutionAlgoCache
{
    public const string CacheFileExtension = ".algo.json";
    public const string LogFileExtension = ".log.jsonl";

    public static string GetOverviewsFilePath() => Path.Combine(FilePathService.GetExecutionAlgoCacheFolder(), "AlgoOverviews.json");

    public static string GetIndividualAlgoFileNameAndPath(DateTime createdUTC, string symbolSW, ExecutionAlgoName algoName, Guid algoGuid)
        => GetFilePathWithoutExtension(createdUTC, symbolSW, algoName, algoGuid) + CacheFileExtension;

    public static string GetIndividualAlgoLogFileNameAndPath(DateTime createdUTC, string symbolSW, ExecutionAlgoName algoName, Guid algoGuid)
        => GetFilePathWithoutExtension(createdUTC, symbolSW, algoName, algoGuid) + LogFileExtension;

    /// <summary>
    /// The algo's cache file, whatever its name says besides the Guid; null when there is none.
    /// </summary>
    public static string? FindIndividualAlgoFilePath(Guid algoGuid)
        => Directory.GetFiles(FilePathService.GetExecutionAlgoCacheFolder(), $"*{algoGuid}{CacheFileExtension}").FirstOrDefault();

    private static string GetFilePathWithoutExtension(DateTime createdUTC, string symbolSW, ExecutionAlgoName algoName, Guid algoGuid)
    {
        // A symbol may hold characters a file name cannot.
        var symbol = string.Concat((symbolSW ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        return Path.Combine(FilePathService.GetExecutionAlgoCacheFolder(), $"{createdUTC:yyyyMMdd-HHmmss}_{algoName}_{symbol}_{algoGuid}");
    }
}
