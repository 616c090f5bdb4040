/*
 * Lets an automation manager or a single automation worker register with the automation socket;
 * the overload is chosen by the argument's type.
 */
using MITEVEX.Engine.Automations.ClientSide;

namespace MITEVEX.Engine.Exchanges.ClientSide;
internal interface IClientSideAutomationBosSocket
{
    void RegisterPipeline(ClientSideAutomationManager automationManager);
    void RegisterPipeline(ClientSideAutomationWorker automationWorker);
}
