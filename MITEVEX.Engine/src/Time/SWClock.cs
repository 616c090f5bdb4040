using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Time;

/// <summary>
/// The engine's clock for algos and bots: UTC as the engine keeps it, corrected by the time sync.
/// </summary>
public class SWClock : IClock
{
    public DateTime UTCNow => SWDateTime.UTCNow;

    public DateTime Now => UTCNow.ToLocalTime();
}
