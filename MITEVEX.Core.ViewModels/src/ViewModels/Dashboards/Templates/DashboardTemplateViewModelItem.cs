/*
 * Dashboard template list entry holding a name, a dashboard type and a favourite flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels;

namespace MITEVEX.Core.ViewModels.ViewModels.Dashboards.Templates;

public partial class DashboardTemplateViewModelItem : ViewModelBase
{
    /// <summary>
    /// A fresh id is generated unless an initializer supplies one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    [ObservableProperty]
    public required partial string Name { get; set; }

    public required DashboardType DashboardType { get; init; }

    [ObservableProperty]
    public partial bool IsFavourite { get; set; }
}
