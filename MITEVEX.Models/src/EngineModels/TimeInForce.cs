namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// Unknown is zero, so an unset value names no time-in-force.
    /// </summary>
    public enum TimeInForce
    {
        Unknown = 0,
        FOK = 1, // fill or kill
        IOC = 2, // immediate or cancel
        GTC = 3, // good till cancel
        GTD = 4, // good till date,

        // Names other parts of the program give these values, and values only they use.
        NotSet = Unknown,
        unknown = Unknown,
        GoodTillCancel = GTC,
        ImmediateOrCancel = IOC,
        FillOrKill = FOK,
        GoodTillDate = GTD,
        Ioc = IOC,
        INSTANT_OR_CANCEL = IOC,
        Immediate_Or_Cancel = IOC,
        Post = PostOnly,
        GoodTillCancelled = GTC,
        None = Unknown,
        PostOnly = 5,
        GoodTillMinutes = 6,
        GoodTillVolumeClockTime = 7,
        GoodTillBlock = 8,
        GTT_POST_ONLY = 9
    }
}
