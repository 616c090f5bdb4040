using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;

namespace MITEVEX.ViewModels.ViewModels.Dashboards;

/// <summary>
/// The dashboard's previewed link colour as the header's hover preview reads and writes it: null
/// stands for no preview (None).
/// </summary>
public sealed class DashboardLinkColorPreview : ObservableObject, IDisposable
{
    public DashboardLinkColorPreview(DashboardViewModel dashboard)
    {
        Dashboard = dashboard;
        Dashboard.PropertyChanged += OnDashboardPropertyChanged;
    }

    public DashboardViewModel Dashboard { get; }

    public InstrumentLinkColor? PreviewColor
    {
        get => Dashboard.PreviewedLinkColor == InstrumentLinkColor.None ? null : Dashboard.PreviewedLinkColor;
        set => Dashboard.PreviewedLinkColor = value ?? InstrumentLinkColor.None;
    }

    private void OnDashboardPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DashboardViewModel.PreviewedLinkColor))
            OnPropertyChanged(nameof(PreviewColor));
    }

    public void Dispose() => Dashboard.PropertyChanged -= OnDashboardPropertyChanged;
}
