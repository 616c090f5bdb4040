/*
 * Keeps a concurrent set of async callbacks and passes each of them a record whenever an
 * automation is added, updated or removed. SubscribeToAutomationAddUpdateRemove adds or removes
 * one callback. NotifyAutomationAddUpdateRemoveChanged builds a single change record and hands it
 * to every subscriber, logging any exception so one failing callback does not stop the rest.
 */
using System.Threading.Tasks;
using System;
using ConcurrentCollections;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Automations;

namespace MITEVEX.Engine.Automations;

public abstract class AutomationManagerBase
{
    /// <summary>
    /// A set, so the same delegate instance subscribed twice is stored once.
    /// </summary>
    protected readonly ConcurrentHashSet<Func<AutomationAddedOrRemoved, Task>> AutomationsAddUpdateRemoveSubscribers = [];
    protected readonly AutomationServicePackage _automationServicePackage;

    protected AutomationManagerBase(AutomationServicePackage automationServicePackage)
    {
        _automationServicePackage = automationServicePackage;
    }

    public bool SubscribeToAutomationAddUpdateRemove(SWSubscribeType subscribe, Func<AutomationAddedOrRemoved, Task> callback)
    {
        if (subscribe == SWSubscribeType.Subscribe)
        {
            // Returns false when this callback is already subscribed.
            return AutomationsAddUpdateRemoveSubscribers.Add(callback);
        }
        else
        {
            // Returns false when the callback was not subscribed.
            return AutomationsAddUpdateRemoveSubscribers.TryRemove(callback);
        }
    }
    
    internal async Task NotifyAutomationAddUpdateRemoveChanged(Guid automationId, AutomationModel model, AutomationChangeType changeType)
    {
        var change = new AutomationAddedOrRemoved(automationId, model, changeType);
        // The concurrent set can be enumerated while other threads subscribe or unsubscribe.
        foreach (var subscriber in this.AutomationsAddUpdateRemoveSubscribers)
        {
            try
            {
                subscriber.Invoke(change);
            }
            catch (Exception e)
            {
                await this._automationServicePackage.Logger.Error_UI(e, nameof(NotifyAutomationAddUpdateRemoveChanged));
            }
        }
    }
}
