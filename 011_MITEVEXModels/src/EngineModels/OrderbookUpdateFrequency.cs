namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// RealTime is zero, so an unset frequency means real-time updates.
    /// </summary>
    public enum OrderbookUpdateFrequency
    {
        RealTime = 0,
        OneHundredMilliseconds = 1,
        OneSecond = 2,
    }
}
