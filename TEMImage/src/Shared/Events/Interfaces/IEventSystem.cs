using System;
using System.Runtime.CompilerServices;
using TEMImage.Shared.Events.Types;

namespace TEMImage.Shared.Events.Interfaces;

/// <summary>The program's event bus: application events, and CLR or UI events held weakly.</summary>
public interface IEventSystem
{
    /// <summary>Sends the event to its subscribers, stamped with where it was raised.</summary>
    void Raise<TEvent>(
        TEvent eventData,
        [CallerMemberName] string? sourceMember = null,
        [CallerFilePath] string? sourceFilePath = null,
        [CallerLineNumber] int sourceLine = 0) where TEvent : AppEventBase;

    void Subscribe<TEvent>(object subscriber, EventHandler<TEvent> handler) where TEvent : AppEventBase;

    void Unsubscribe<TEvent>(object subscriber) where TEvent : AppEventBase;

    EventHandler<TEventArgs> SubscribeToClrEvent<TEventArgs>(object eventSource, object target, EventHandler<TEventArgs> handler)
        where TEventArgs : EventArgs;

    void UnsubscribeFromClrEvent<TEventArgs>(object eventSource, EventHandler<TEventArgs> wrapper)
        where TEventArgs : EventArgs;

    void RaiseClrEvent<TEventArgs>(EventHandler<TEventArgs>? eventHandler, object sender, TEventArgs eventArgs)
        where TEventArgs : EventArgs;

    void SubscribeToUiEvent(object eventSource, string eventName, object target, EventHandler handler);
}
