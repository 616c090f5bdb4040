/*
 * Defines the exceptions for Lupus inversion work: a licensing error that carries the instrument
 * type, a base type that carries the run id, and subclasses of it for worker initialization and
 * failed inversions. The engine-not-found exception derives from FileNotFoundException rather than
 * the base type, so it has no run id and is caught by any FileNotFoundException handler. A failed
 * inversion also records an exit code and, when given, the text of a log.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Features.LupusInversion.Domain.Exceptions;

public sealed class InversionInstrumentNotLicensedException : Exception
{
    public InstrumentType InstrumentType { get; }

    public InversionInstrumentNotLicensedException(InstrumentType instrumentType)
        : base($"The license does not permit inversion of {instrumentType} data.")
    {
        InstrumentType = instrumentType;
    }
}

public class LupusBaseException : Exception
{
    public long RunId { get; set; }

    public LupusBaseException(string message, long runId, Exception? innerException = null)
        : base(message, innerException)
    {
        RunId = runId;
    }
}

public sealed class LupusEngineNotFoundException : FileNotFoundException
{
    public LupusEngineNotFoundException(string message, string? fileName = null, Exception? innerException = null)
        : base(message, fileName, innerException)
    {
    }
}

public class LupusWorkerInitializationException : LupusBaseException
{
    public LupusWorkerInitializationException(string message, long runId, Exception? innerException = null)
        : base(message, runId, innerException)
    {
    }
}

public sealed class LupusInversionFailedException : LupusBaseException
{
    public int? ExitCode { get; }
    public string LogContent { get; set; } = string.Empty;

    public LupusInversionFailedException(string message, long runId, int exitCode, string? logPath = null,
        Exception? innerException = null)
        : base(message, runId,innerException)
    {
        ExitCode = exitCode;

        // The log is read in the constructor, so LogContent holds the file as it was when the
        // exception was built; a null or nonexistent path leaves it empty.
        if (logPath is not null && File.Exists(logPath))
        {
            LogContent = File.ReadAllText(logPath);
        }
    }
}
