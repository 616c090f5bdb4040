namespace MITEVEX.Engine.Time;

/// <summary>
/// The engine's clock. Every engine time stamp reads it, so the clock has one place; the PC clock
/// itself is kept in line with the time oracle by the time-sync nanny and the system service.
/// </summary>
public class SWDateTime
{
    public static DateTime UTCNow => DateTime.UtcNow;

    public static DateTime Now => DateTime.Now;
}
