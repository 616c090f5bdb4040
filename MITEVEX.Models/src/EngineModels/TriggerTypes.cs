/*
 * Price a trigger refers to: last, index or mark; an unset value reads as Last.
 */
namespace MITEVEX.Models.EngineModels
{
    public enum TriggerTypes
    {
        Last = 0,
        Index = 1,
        Mark = 2,
    }
}
