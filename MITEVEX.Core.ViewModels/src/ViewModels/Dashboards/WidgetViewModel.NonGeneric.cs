/*
 * Base for dashboard widgets, holding link colour, header and configuration state as observable
 * properties. While the colour popup is open, the widget drives its dashboard's previewed link
 * colour. Any link colour change queues a layout save through the dock factory.
 * IsInstrumentSelectionVisible is computed from several inputs, and its change notification is
 * raised by hand when they change.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.ViewModels.Docking;

namespace MITEVEX.Core.ViewModels.ViewModels.Dashboards;

public abstract partial class WidgetViewModel : DockableViewModel, IWidget
{
    [ObservableProperty]
    private DashboardViewModel _dashboard = null!;

    public DockableBase? WidgetInfo { get; set; }

    /// <summary>
    /// DataMember marks the link colour for serialization with the widget.
    /// </summary>
    [ObservableProperty]
    [DataMember]
    private InstrumentLinkColor _linkColor;

    [ObservableProperty]
    private bool _isLinkColorVisible;

    [ObservableProperty]
    private bool _isColorPopupOpen;

    [RelayCommand]
    private void ChangeLinkColor(InstrumentLinkColor color)
    {
        LinkColor = color;
    }

    /// <summary>
    /// Widgets cannot float, show a header, and dock only within the "Widgets" group.
    /// </summary>
    public WidgetViewModel(string title) : base(title)
    {
        CanFloat = false;
        HeaderVisible = true;
        DockGroup = "Widgets";
    }

    [ObservableProperty]
    private object? _headerContent;

    [ObservableProperty]
    private bool _headerVisible;

    [ObservableProperty]
    private bool _isConfigurable;

    [ObservableProperty]
    private ICommand? _configureCommand;

    [ObservableProperty]
    private bool _disableGridConfiguration;

    /// <summary>
    /// Static, so one action is shared by every widget.
    /// </summary>
    public static Action<WidgetViewModel, object>? ConfigureGridAction { get; set; }

    public bool ScrollBarEnabled { get; set; } 

    /// <summary>
    /// True only when a subclass opts in, the dashboard flag is true, the colour is visible and the
    /// colour is not None. A null Dashboard makes the "is true" test false.
    /// </summary>
    public bool IsInstrumentSelectionVisible => CanShowInstrumentSelection && Dashboard?.ShowWidgetInstrumentSelection is true && IsLinkColorVisible && LinkColor != InstrumentLinkColor.None;

    [ObservableProperty]
    private bool _hasActiveFilters;

    [ObservableProperty]
    private string _activeFiltersSummary;

    protected virtual bool CanShowInstrumentSelection => false;

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // The computed property has no generated notification, so it is raised here whenever one
        // of its inputs changes.
        if(e.PropertyName is nameof(Dashboard) or nameof(IsLinkColorVisible) or nameof(LinkColor))
            OnPropertyChanged(nameof(IsInstrumentSelectionVisible));
    }

    partial void OnLinkColorChanged(InstrumentLinkColor value)
    {
        // While the popup is open, each picked colour is previewed on the dashboard straight away.
        if (IsColorPopupOpen && Dashboard is not null)
        {
            Dashboard.PreviewedLinkColor = value;
        }

        // A save is queued only when the factory is a DockFactoryBase.
        if (Factory is DockFactoryBase factory)
        {
            factory.QueueSave();
        }
    }

    partial void OnIsColorPopupOpenChanged(bool value)
    {
        // Opening the popup previews the current colour, skipping None. Closing it resets the
        // preview to None.
        if (value)
        {
            if (LinkColor != InstrumentLinkColor.None && Dashboard is not null)
            {
                Dashboard.PreviewedLinkColor = LinkColor;
            }
        }
        else
        {
            if (Dashboard is not null)
            {
                Dashboard.PreviewedLinkColor = InstrumentLinkColor.None;
            }
        }
    }
}
