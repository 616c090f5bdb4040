/*
 * Groups the CPU, memory, garbage collection and storage widgets, all built on one shared system
 * monitor, and forwards each lifecycle call to them in that order. Each forwarded call is wrapped
 * so that a failure is logged through the UI error logger instead of reaching the caller.
 */
using System.Runtime.Serialization;
using DynamicData.Binding;
using ReactiveUI;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System;

[DataContract]
public class SystemNannyViewModel : ViewModelBase, IDockableContent
{
    public CPUUsageViewModel CPUUsage { get; }
    public MemoryUsageViewModel MemoryUsage { get; }
    public GarbageCollectionMonitorViewModel GarbageCollection { get; }
    public StorageUsageViewModel StorageUsage { get; }
    
    /// <summary>
    /// Holds the four children in the order their lifecycle methods are called.
    /// </summary>
    private readonly List<IDockableContent> _dockables = new();

    public SystemNannyViewModel(
        INanny<SystemPerformanceSnapshot, NannyStatus> systemNanny)
    {
        CPUUsage = new CPUUsageViewModel(systemNanny);
        MemoryUsage = new MemoryUsageViewModel(systemNanny);
        GarbageCollection = new GarbageCollectionMonitorViewModel(systemNanny);
        StorageUsage = new StorageUsageViewModel(systemNanny);
        
        _dockables.Add(CPUUsage);
        _dockables.Add(MemoryUsage);
        _dockables.Add(GarbageCollection);
        _dockables.Add(StorageUsage);
    }
    
    public Task InitializeAsync()
    {
        // List.ForEach takes an Action, so this async lambda is not awaited: each child runs until
        // its first incomplete await, and the Task returned below can complete before the child
        // has finished.
        _dockables.ForEach(async d => {
            try
            {
                await d.InitializeAsync();
            }
            catch (Exception ex)
            {
                // A child's exception is logged here and not rethrown, so one failing widget does
                // not keep the rest from being initialized.
                await GlobalServices.Logger.Error_UI(ex, nameof(InitializeAsync));
            }
        }); 
        
        return Task.CompletedTask;
    }

    public Task StartAsync()
    {
        _dockables.ForEach(async d => {
            try
            {
                await d.StartAsync();
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex, nameof(StartAsync));
            }
        });
        
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        // Same pattern as InitializeAsync: each child's StopAsync is started in turn, and any
        // failure is only logged.
        _dockables.ForEach(async d =>
        {
            try
            {
                await d.StopAsync();
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex, nameof(StopAsync));
            }
        });
        
        return Task.CompletedTask;
    }
}
