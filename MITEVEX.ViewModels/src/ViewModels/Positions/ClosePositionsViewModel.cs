/*
 * Holds two close-positions menus built by the positions grid: one plain and one with automation.
 * Both are rebuilt whenever engine settings change. The constructor builds them, subscribes to
 * settings changes, and Dispose removes that subscription.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData;
using DynamicData.Binding;
using DynamicData.Kernel;
using DynamicData.PLinq;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using static MITEVEX.ViewModels.Services.DesktopServices;
using MITEVEX.ViewModels.ViewModels.Portfolio;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Net.Http.Json;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Text.Json;
using System.Threading.Tasks;
using VirtualGrid.Avalonia.ViewModels.Common;
using MITEVEX.ViewModels.Services;

namespace MITEVEX.ViewModels.ViewModels.Positions;

public partial class ClosePositionsViewModel : ViewModelBase, IDisposable
{
    private readonly PositionsGridViewModel _positions;

    [ObservableProperty]
    public partial List<IMenuItemViewModel> ClosePositionsMenu { get; set; }

    [ObservableProperty]
    public partial List<IMenuItemViewModel> ClosePositionsWithAutomationMenu { get; set; }

    public ClosePositionsViewModel(PositionsGridViewModel positions)
    {
        _positions = positions;
        ClosePositionsMenu = _positions.BuildClosePositionsMenuItems(false);
        ClosePositionsWithAutomationMenu = _positions.BuildClosePositionsMenuItems(true);
        // The same method group is passed to Unsubscribe in Dispose, so the handler can be matched
        // and removed.
        DesktopServices.EngineSettingsService.SubscribeToSettingsChanged(SWSubscribeType.SubscribeAndRunOnce, OnSettingsChanged);
    }

    private Task OnSettingsChanged(MITEVEX.Models.DTO.Settings.EngineSettingsDTO settings)
    {
        // The rebuild is scheduled on the main thread scheduler so that the observable menu
        // properties change on the UI thread, whatever thread raised the notification.
        RxApp.MainThreadScheduler.Schedule(() =>
        {
            ClosePositionsMenu = _positions.BuildClosePositionsMenuItems(false);
            ClosePositionsWithAutomationMenu = _positions.BuildClosePositionsMenuItems(true);
        });
        // Work is only queued, so the returned task is already complete and does not wait for the
        // rebuild.
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        DesktopServices.EngineSettingsService.SubscribeToSettingsChanged(SWSubscribeType.Unsubscribe, OnSettingsChanged);
    }
}
