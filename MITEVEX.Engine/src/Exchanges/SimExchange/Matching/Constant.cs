/*
 * Error message texts for the simulated matching engine. As const strings they are copied into
 * callers at compile time, so any comparison depends on the exact text.
 */
namespace MITEVEX.Engine.Exchanges.SimExchange.Matching;

public static class Constant
{
    public const string ORDER_QUANTITY_IS_LESS_THAN_REQUESTED_FILL_QUANTITY = "Order quantity is less than requested fill quanity";
    public const string NOT_EXPECTED = "Not expected";
    public const string INVALID_VERSION = "Invalid Version";
    public const string INVALID_MESSAGE = "Invalid message";
    public const string INVALID_SIZE = "Invalid size";
}
