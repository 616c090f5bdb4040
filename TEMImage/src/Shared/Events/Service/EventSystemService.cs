/*
 * Routes typed application events through a WeakReferenceMessenger and adds helpers that hook
 * ordinary .NET events by reflection while holding their targets weakly. Raise stamps each event
 * with caller metadata before sending it. Subscribe refuses a second registration of the same
 * subscriber for the same event type. The CLR and UI helpers attach a shim in place of the
 * caller's handler. The shim forwards calls while the target is alive, and the first time it fires
 * after the target has been collected it detaches itself from the source.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.Messaging;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Events.Types;

namespace TEMImage.Shared.Events.Service;

/// <summary>
/// Implementation of the type-safe event bus service.
/// Uses CommunityToolkit.Mvvm.Messaging for efficient event distribution.
/// </summary>
public class EventSystemService : IEventSystem
{
    /// <summary>
    /// Subscribers are held weakly, so one that is collected drops out without an explicit
    /// Unsubscribe.
    /// </summary>
    private readonly WeakReferenceMessenger _messenger;

    /// <summary>
    /// Initializes a new instance of the EventSystemService class.
    /// </summary>
    public EventSystemService()
    {
        // Uses the process-wide default messenger, so separate instances of this service deliver
        // to the same subscribers.
        _messenger = WeakReferenceMessenger.Default;
    }

    /// <summary>
    /// Initializes a new instance of the EventSystemService class with a custom messenger.
    /// </summary>
    public EventSystemService(WeakReferenceMessenger messenger)
    {
        _messenger = messenger;
    }

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Raise<TEvent>(
        TEvent eventData,
        [CallerMemberName] string? sourceMember = null,
        [CallerFilePath] string? sourceFilePath = null,
        [CallerLineNumber] int sourceLine = 0) where TEvent : AppEventBase
    {
        string? sourceType = null;
        try
        {
            // Skipping one frame lands on the method that called Raise, and NoInlining on Raise
            // keeps that frame count right. Compiler-generated types for lambdas, async state
            // machines and iterators have names starting with '<'. The loop climbs past them to
            // the enclosing type, so an async method inside a view model reports the view model.
            var frame = new StackTrace(1, false).GetFrame(0);
            var method = frame?.GetMethod();
            var declaringType = method?.DeclaringType;
            while (declaringType is not null && declaringType.Name.StartsWith('<') && declaringType.DeclaringType is not null)
            {
                declaringType = declaringType.DeclaringType;
            }

            sourceType = declaringType?.FullName;
        }
        catch
        {
            // A failure while inspecting the stack only loses the type name; the event is still
            // stamped and sent.
            sourceType = null;
        }

        // If WithMetadata already stamped this event, that metadata is kept, because stamping is
        // ignored once done.
        eventData.StampSourceMetadata(sourceType, sourceMember, sourceFilePath, sourceLine);
        _messenger.Send(eventData);
    }

    /// <inheritdoc/>
    public void Subscribe<TEvent>(object subscriber, EventHandler<TEvent> handler) where TEvent : AppEventBase
    {
        // A duplicate registration is rejected with an exception naming the subscriber and the
        // event type.
        if (_messenger.IsRegistered<TEvent>(subscriber))
        {
            throw new InvalidOperationException(
                $"Subscriber {subscriber} is already registered for event {typeof(TEvent).Name}");
        }

        // The messenger passes the recipient as the first argument, so the handler's sender is the
        // subscriber itself, not the code that raised the event.
        _messenger.Register(subscriber, (object r, TEvent e) => { handler(r, e); });
    }

    /// <inheritdoc/>
    public void Unsubscribe<TEvent>(object subscriber) where TEvent : AppEventBase
    {
        // Removes only this subscriber's registration for TEvent; other event types it listens to
        // stay registered.
        _messenger.Unregister<TEvent>(subscriber);
    }

    /// <inheritdoc/>
    public EventHandler<TEventArgs> SubscribeToClrEvent<TEventArgs>(object eventSource, object target, EventHandler<TEventArgs> handler)
        where TEventArgs : EventArgs
    {
        ArgumentNullException.ThrowIfNull(eventSource);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(handler);

        var sourceType = eventSource.GetType();
        // Picks the first public event whose handler type is exactly EventHandler<TEventArgs>. If
        // the source has several such events, reflection order decides which one is chosen.
        var evt = sourceType.GetEvents()
                    .FirstOrDefault(e => e.EventHandlerType == typeof(EventHandler<TEventArgs>))
                ?? throw new ArgumentException(
                    $"No event of type EventHandler<{typeof(TEventArgs).Name}> on {sourceType.Name}");

        // The source keeps the shim alive through its event, but the shim holds the target only
        // through this weak reference.
        var weakTarget = new WeakReference(target);
        EventHandler<TEventArgs>? wrapper = null;
        // The variable is declared before it is assigned so the lambda can refer to itself when it
        // removes itself.
        wrapper = (s, e) =>
        {
            var t = weakTarget.Target;
            if (t is not null)
            {
                // The live target is passed as sender in place of the original source s.
                handler(t, e);
            }
            else
            {
                evt.RemoveEventHandler(eventSource, wrapper);
            }
        };

        evt.AddEventHandler(eventSource, wrapper);

        // The returned shim, not the original handler, is what was attached, so callers must keep
        // it to pass to UnsubscribeFromClrEvent.
        return wrapper;
    }

    /// <inheritdoc/>
    public void UnsubscribeFromClrEvent<TEventArgs>(object eventSource, EventHandler<TEventArgs> wrapper)
        where TEventArgs : EventArgs
    {
        ArgumentNullException.ThrowIfNull(eventSource);
        ArgumentNullException.ThrowIfNull(wrapper);

        var sourceType = eventSource.GetType();
        // The event lookup matches SubscribeToClrEvent, so passing the same source and shim
        // detaches it.
        var evt = sourceType.GetEvents()
                      .FirstOrDefault(e => e.EventHandlerType == typeof(EventHandler<TEventArgs>))
                  ?? throw new ArgumentException(
                      $"No event of type EventHandler<{typeof(TEventArgs).Name}> on {sourceType.Name}");

        evt.RemoveEventHandler(eventSource, wrapper);
    }

    /// <inheritdoc/>
    public void RaiseClrEvent<TEventArgs>(EventHandler<TEventArgs>? eventHandler, object sender, TEventArgs eventArgs)
        where TEventArgs : EventArgs
    {
        // Runs synchronously on the calling thread; a null handler means there are no listeners,
        // and nothing happens.
        eventHandler?.Invoke(sender, eventArgs);
    }

    /// <inheritdoc/>
    public void SubscribeToUiEvent(object eventSource, string eventName, object target, EventHandler handler)
    {
        ArgumentNullException.ThrowIfNull(eventSource);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(handler);

        if (string.IsNullOrWhiteSpace(eventName))
        {
            throw new ArgumentException("Must specify an event name", nameof(eventName));
        }

        // Only public instance events are searched, and the name must match exactly.
        var evt = eventSource.GetType()
                      .GetEvent(eventName, BindingFlags.Public | BindingFlags.Instance)
                  ?? throw new ArgumentException(
                      $"No event named '{eventName}' on {eventSource.GetType().Name}");

        var weakTarget = new WeakReference(target);
        EventHandler? wrapper = null;
        wrapper = (s, e) =>
        {
            var t = weakTarget.Target;
            if (t is not null)
            {
                handler(t, e);
            }
            else
            {
                // If the target vanished, remove our shim
                evt.RemoveEventHandler(eventSource, wrapper);
            }
        };

        // No handle is returned, so this subscription ends only when the event fires after the
        // target has been collected.
        evt.AddEventHandler(eventSource, wrapper);
    }
}
