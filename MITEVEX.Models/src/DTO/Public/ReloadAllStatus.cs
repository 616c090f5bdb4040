namespace MITEVEX.Models.DTO.Public;

/// <summary>
/// Stages SubWay.ReloadAll reports; the subscribers' names are aliases of the start and the end.
/// </summary>
public enum ReloadAllStatus
{
    InProgress = 0,
    CurrencyConverterInitialised = 1,
    Finished = 2,
    Error = 3,
    StartingReset = InProgress,
    EndingReset = Finished,
    ReloadCompleted = Finished,
}
