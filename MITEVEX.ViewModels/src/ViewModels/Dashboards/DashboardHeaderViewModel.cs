/*
 * Holds the state a dashboard header binds to: its title, whether instrument links are shown, and
 * the collection of those links.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DMA;

namespace MITEVEX.ViewModels.ViewModels.Dashboards;

public partial class DashboardHeaderViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool showInstrumentLinks;

    [ObservableProperty]
    private string title = null!;

    public ObservableCollection<DashboardInstrumentLinkViewModel> InstrumentLinks { get; } = [];
}
