namespace MITEVEX.Models.Enums
{
    /// <summary>
    /// Byte-backed so it fits a one-byte status field. Unknown is 255.
    /// </summary>
    public enum ACLineStatus : byte
    {
        Offline = 0,
        Online = 1,
        Unknown = 255,

        // Names other parts of the program give these values, and values only they use.
        Battery = Offline
    }
}
