namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// Bob is zero, so an unset scope falls back to Bob.
    /// </summary>
    public enum RateLimitScope
    {
        Bob = 0,
        ApiKey = 1,
        User = 2,

        // Names other parts of the program give these values, and values only they use.
        Account = ApiKey,
        Unknown = 3,
        PublicEndpoint = 4,
        PrivateEndpoint = 5,
        Global = 6,
        sharedByUser = 7,
        Single = 8,
        EndPointKey = 9,
        PublicApiKey = 10,
        Exchange = 11,
        SharedIP = 12,
        Common = 13,
        Partition = 14,
        NotSet = 15
    }
}
