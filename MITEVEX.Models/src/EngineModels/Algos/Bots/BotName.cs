/*
 * Bot types by name; Unknown (0) is the default of an unset field.
 */
namespace MITEVEX.Models.EngineModels.Algos.Bots
{
    public enum BotName
    {
        Unknown = 0,
        Spreader = 1,
        LiquidityGobbler = 2
    }
}
