/*
 * Kinds of value a client order id can carry; None (0) is the unset default.
 */
namespace MITEVEX.Models.EngineModels
{
    public enum ClientOrderIdEncodedValue
    {
        None = 0,
        NumericalClientOrderId = 1,
        EncodingVersion = 2,
        OrderPlaceSource = 3,
        AlgoType = 4,
        IxnorenTag = 5,
        MillisecondsFromUnixEpoch = 6
    }
}
