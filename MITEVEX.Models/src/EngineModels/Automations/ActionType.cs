/*
 * Kind of automation action: starting an algo or placing an order.
 */
namespace MITEVEX.Models.EngineModels.Automations
{
    public enum ActionType
    {
        StartAlgo = 0,
        PlaceOrder = 1
    }
}
