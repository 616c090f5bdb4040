using MITEVEX.Engine.Logging;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities.Buffers;

namespace MITEVEX.Engine.Algos.Execution;

/// <summary>
/// An algo's own log file, beside its cache file in the algo cache folder.
/// </summary>
public class AlgoEventLogger : FilePerProcessLogger<AlgoLogEntryDTO>
{
    public AlgoEventLogger(string filePath, string algoGuid, ILogger logger, IBufferManager bufferManager)
        : base(filePath, algoGuid, logger, bufferManager)
    {
    }
}
