/*
 * Displays toast notifications and reports user actions back through events. Toasts are identified
 * by Guid for dismissal and clicks. The presenter receives counts of visible versus total toasts,
 * and can dismiss a toast with or without keeping its slot.
 */
using System;

namespace MITEVEX.Core.ViewModels.Services.Toasts;

public interface IToastPresenter
{
    event EventHandler<bool>? PointerPauseChanged;
    event EventHandler<Guid>? ToastDismissed;
    event EventHandler<Guid>? ToastClicked;
    event EventHandler? DismissAllRequested;
    event EventHandler<Guid>? DismissRequested;
    event EventHandler? SettingsRequested;

    void Add(ToastNotification notification);
    void Update(ToastNotification notification, bool animateGlow);
    void UpdateQueueStatus(int visibleCount, int totalCount);
    void Dismiss(Guid id, bool preserveSlot);
    void DismissAll();
    void ResetPlacement();
}
