/*
 * Abstract base for task-manager monitor rows. It adds observable Name, IsMuted and Status
 * properties that only subclasses can set, and makes each subclass supply its own Dispose.
 */
using MITEVEX.Core.ViewModels.ViewModels.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Models.DTO.System;

namespace MITEVEX.ViewModels.ViewModels.TaskManager;

public abstract partial class TaskManagerMonitorItemViewModel : MenuItemViewModel, IDisposable
{
    [ObservableProperty] public partial string Name { get; protected set; }
    [ObservableProperty] public partial bool IsMuted { get; protected set; }
    [ObservableProperty] public partial NannyStatusLevel Status { get; protected set; }

    public abstract void Dispose();
}
