namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// Subscribe is zero, so a default value subscribes rather than unsubscribes.
    /// </summary>
    public enum SWSubscribeType
    {
        Subscribe = 0,
        UnSubscribe = 1
    }
}
