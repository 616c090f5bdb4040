/*
 * Echoes the request fields, adding the id of the answered message and a success flag.
 */
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.NewDelhi;

public class SubscriptionResponse : SubscriptionRequest
{
    public uint OriginalMessageId
    {
        get;
        set;
    }

    public bool Success
    {
        get;
        set;
    }
}
