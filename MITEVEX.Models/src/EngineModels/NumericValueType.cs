/*
 * Says whether a number is a quantity or a price; None (0) when unset.
 */
namespace MITEVEX.Models.EngineModels
{
    public enum NumericValueType
    {
        None = 0,
        Quantity = 1,
        Price = 2,
    }
}
