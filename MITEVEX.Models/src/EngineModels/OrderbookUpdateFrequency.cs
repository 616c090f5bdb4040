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

        // Names other parts of the program give these values, and values only they use.
        HundredMilliseconds = OneHundredMilliseconds,
        ms100 = OneHundredMilliseconds
    }
}
