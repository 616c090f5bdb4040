using System.Runtime.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using Dock.Model.Core;

namespace MITEVEX.Core.ViewModels.ViewModels.Docking;

/// <summary>
/// A dockable that is an observable view model: the state Dock reads and writes on every dockable,
/// raising PropertyChanged for each change so views and bindings follow it. The saved layout keeps
/// the members marked [DataMember]; owner and factory are set again when a layout is initialised.
/// </summary>
[DataContract(IsReference = true)]
public abstract partial class DockableBase : ViewModelBase, IDockable
{
    private double _visibleX = double.NaN, _visibleY = double.NaN, _visibleWidth = double.NaN, _visibleHeight = double.NaN;
    private double _pinnedX = double.NaN, _pinnedY = double.NaN, _pinnedWidth = double.NaN, _pinnedHeight = double.NaN;
    private double _tabX = double.NaN, _tabY = double.NaN, _tabWidth = double.NaN, _tabHeight = double.NaN;
    private double _pointerX, _pointerY, _pointerScreenX, _pointerScreenY;

    [ObservableProperty] [property: DataMember] private string _id = string.Empty;
    [ObservableProperty] [property: DataMember] private string _title = string.Empty;
    [ObservableProperty] [property: IgnoreDataMember] private object? _context;
    [ObservableProperty] [property: IgnoreDataMember] private IDockable? _owner;
    [ObservableProperty] [property: IgnoreDataMember] private IDockable? _originalOwner;
    [ObservableProperty] [property: IgnoreDataMember] private IFactory? _factory;
    [ObservableProperty] [property: DataMember] private bool _isEmpty;
    [ObservableProperty] [property: DataMember] private bool _isCollapsable = true;
    [ObservableProperty] [property: DataMember] private double _proportion = double.NaN;
    [ObservableProperty] [property: DataMember] private DockMode _dock = DockMode.Center;
    [ObservableProperty] [property: DataMember] private DockingWindowState _dockingState = DockingWindowState.Docked;
    [ObservableProperty] [property: DataMember] private int _column;
    [ObservableProperty] [property: DataMember] private int _row;
    [ObservableProperty] [property: DataMember] private int _columnSpan = 1;
    [ObservableProperty] [property: DataMember] private int _rowSpan = 1;
    [ObservableProperty] [property: DataMember] private bool _isSharedSizeScope;
    [ObservableProperty] [property: DataMember] private double _collapsedProportion = double.NaN;
    [ObservableProperty] [property: DataMember] private double _minWidth = double.NaN;
    [ObservableProperty] [property: DataMember] private double _maxWidth = double.NaN;
    [ObservableProperty] [property: DataMember] private double _minHeight = double.NaN;
    [ObservableProperty] [property: DataMember] private double _maxHeight = double.NaN;
    [ObservableProperty] [property: DataMember] private bool _canClose = true;
    [ObservableProperty] [property: DataMember] private bool _canPin = true;
    [ObservableProperty] [property: DataMember] private bool _keepPinnedDockableVisible;
    [ObservableProperty] [property: DataMember] private PinnedDockDisplayMode? _pinnedDockDisplayModeOverride;
    [ObservableProperty] [property: DataMember] private DockRect? _pinnedBounds;
    [ObservableProperty] [property: DataMember] private bool _canFloat = true;
    [ObservableProperty] [property: DataMember] private bool _canDrag = true;
    [ObservableProperty] [property: DataMember] private bool _canDrop = true;
    [ObservableProperty] [property: DataMember] private bool _canDockAsDocument = true;
    [ObservableProperty] [property: IgnoreDataMember] private DockCapabilityOverrides? _dockCapabilityOverrides;
    [ObservableProperty] [property: IgnoreDataMember] private bool _isModified;
    [ObservableProperty] [property: DataMember] private string? _dockGroup;

    /// <summary>
    /// A dockable closes unless an override refuses.
    /// </summary>
    public virtual bool OnClose() => true;

    void IDockable.OnSelected()
    {
    }

    public string GetControlRecyclingId() => Id;

    public void GetVisibleBounds(out double x, out double y, out double width, out double height) =>
        (x, y, width, height) = (_visibleX, _visibleY, _visibleWidth, _visibleHeight);

    public void SetVisibleBounds(double x, double y, double width, double height)
    {
        (_visibleX, _visibleY, _visibleWidth, _visibleHeight) = (x, y, width, height);
        OnVisibleBoundsChanged(x, y, width, height);
    }

    public virtual void OnVisibleBoundsChanged(double x, double y, double width, double height)
    {
    }

    public void GetPinnedBounds(out double x, out double y, out double width, out double height) =>
        (x, y, width, height) = (_pinnedX, _pinnedY, _pinnedWidth, _pinnedHeight);

    public void SetPinnedBounds(double x, double y, double width, double height)
    {
        (_pinnedX, _pinnedY, _pinnedWidth, _pinnedHeight) = (x, y, width, height);
        OnPinnedBoundsChanged(x, y, width, height);
    }

    public virtual void OnPinnedBoundsChanged(double x, double y, double width, double height)
    {
    }

    public void GetTabBounds(out double x, out double y, out double width, out double height) =>
        (x, y, width, height) = (_tabX, _tabY, _tabWidth, _tabHeight);

    public void SetTabBounds(double x, double y, double width, double height)
    {
        (_tabX, _tabY, _tabWidth, _tabHeight) = (x, y, width, height);
        OnTabBoundsChanged(x, y, width, height);
    }

    public virtual void OnTabBoundsChanged(double x, double y, double width, double height)
    {
    }

    public void GetPointerPosition(out double x, out double y) => (x, y) = (_pointerX, _pointerY);

    public void SetPointerPosition(double x, double y)
    {
        (_pointerX, _pointerY) = (x, y);
        OnPointerPositionChanged(x, y);
    }

    public virtual void OnPointerPositionChanged(double x, double y)
    {
    }

    public void GetPointerScreenPosition(out double x, out double y) => (x, y) = (_pointerScreenX, _pointerScreenY);

    public void SetPointerScreenPosition(double x, double y)
    {
        (_pointerScreenX, _pointerScreenY) = (x, y);
        OnPointerScreenPositionChanged(x, y);
    }

    public virtual void OnPointerScreenPositionChanged(double x, double y)
    {
    }
}
