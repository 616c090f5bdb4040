/*
 * Builds on Dock's Factory. CreateLayout resolves the panel view models from the service provider,
 * wraps each one in a tool dock, and arranges the tool docks in proportional splits under a root;
 * InitLayout records a text signature of the first layout so IsLayoutDefault can compare against
 * it later. _homes maps each panel to the tool dock it started in, and DockHome and
 * HideSoundingPlot use it to send a panel back. Dock, undock and window-closed callbacks all call
 * Reevaluate, which reports whether both the plotting section and the map have left the root
 * layout; it does nothing while a floating host is being dragged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Avalonia.Controls;
using Dock.Avalonia.Controls;
using Dock.Model.Avalonia;
using Dock.Model.Avalonia.Controls;
using Dock.Model.Controls;
using Dock.Model.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TEMImage.Features.Map.Presentation.Views;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.UI.Abstractions;
using TEMImage.Shared.UI.Settings;
using TEMImage.Shared.UI.Views.ProcessingSection;

namespace TEMImage.Shared.UI.Docking;

/// <summary>
/// Builds and manages the main window's dock layout: the project explorer on the left, the
/// plotting section above the map on the right, and the sounding plot beside the map once it is
/// opened. A panel whose feature is not registered is left out. Panels can float in their own
/// windows and return to the dock they started in.
/// </summary>
public sealed class DockFactory : Factory, ISoundingPlotDockHost
{
    private readonly IServiceProvider _services;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Rebuilt on every CreateLayout; the sounding plot is added when it is opened beside the map.
    /// </summary>
    private readonly Dictionary<IDockable, IDock> _homes = new();
    private DockManagerOptions _dockManagerOptions = new();
    private IRootDock? _layout;
    /// <summary>
    /// Set by the first InitLayout only, so later layouts are always compared with the first
    /// default layout.
    /// </summary>
    private string? _defaultSignature;
    private ProjectExplorerDock? _projectExplorer;
    private PlottingSectionDock? _plottingSection;
    private CustomMapDock? _map;
    private SoundingPlotDock? _soundingPlot;
    private IDock? _mapDock;
    private IDock? _rightColumn;
    /// <summary>
    /// While any host is listed, Reevaluate returns early; EndFloatingHostDockDrag evaluates once
    /// the drag is over.
    /// </summary>
    private readonly HashSet<Window> _draggingHosts = [];
    /// <summary>
    /// The value last reported, so the event fires only when the result changes.
    /// </summary>
    private bool _allPrimaryUndocked;

    public DockFactory(IServiceProvider services, ILoggerFactory loggerFactory)
    {
        _services = services;
        _loggerFactory = loggerFactory;
    }

    /// <summary>Raised when every primary panel has left the main window, or when one is back.</summary>
    public event Action<bool>? AllPrimaryUndockedChanged;

    public event Action<bool>? ProjectExplorerCollapsedChanged;

    public bool IsProjectExplorerCollapsed { get; private set; }

    /// <summary>
    /// Counts as open only when the panel has an owner dock that still lists it among its visible
    /// dockables.
    /// </summary>
    public bool IsSoundingPlotDockOpen => _soundingPlot is { Owner: IDock owner } && owner.VisibleDockables?.Contains(_soundingPlot) == true;

    public void UseDockManagerOptions(DockManagerOptions options) => _dockManagerOptions = options;

    /// <summary>
    /// Optional services come from GetService, so they may be null when not registered.
    /// </summary>
    public HostWindow CreateHostWindow(DockManagerOptions options) => new ReturnOnCloseHostWindow(
        options,
        this,
        _loggerFactory.CreateLogger<ReturnOnCloseHostWindow>(),
        _services.GetService<ISettingReader<KeyboardShortcutSettings>>(),
        _services.GetService<IMainDockLayoutResetter>());

    public override IRootDock CreateLayout()
    {
        // ??= keeps the same panel instances across ResetLayout. A panel whose service is not
        // registered stays null, and its tool dock is created empty; the map needs both its view
        // model and its view.
        _projectExplorer ??= _services.GetService<IProjectExplorerHostViewModel>() is { } explorer ? WithTemplatedView(new ProjectExplorerDock(explorer, this)) : null;
        _plottingSection ??= _services.GetService<ProcessingSectionViewModel>() is { } processing ? WithTemplatedView(new PlottingSectionDock(processing, new ProcessingSectionView(), this)) : null;
        _map ??= _services.GetService<IMapShellHostViewModel>() is { } map && _services.GetService<MapShellView>() is { } mapView ? WithTemplatedView(new CustomMapDock(map, mapView, this)) : null;

        // The tool docks are new, so old homes are dropped, and ToolDock records the new ones.
        _homes.Clear();
        var explorerDock = ToolDock("ProjectExplorerDock", 0.22, _projectExplorer);
        var plottingDock = ToolDock("PlottingSectionDock", 0.6, _plottingSection);
        _mapDock = ToolDock("MapDock", 0.4, _map);

        // Proportions within each split: the explorer takes 0.22 and the right column 0.78 across;
        // inside the column, plotting takes 0.6 above the map's 0.4.
        _rightColumn = Split("RightColumn", Orientation.Vertical, 0.78, plottingDock, _mapDock);
        var main = Split("Main", Orientation.Horizontal, 1, explorerDock, _rightColumn);

        var root = CreateRootDock();
        root.Id = "Root";
        root.VisibleDockables = CreateList<IDockable>(main);
        root.DefaultDockable = main;
        root.ActiveDockable = main;
        _layout = root;
        return root;
    }

    /// <summary>
    /// A Dock.Model.Avalonia tool shows the control its Content builds: each panel's view comes
    /// from the application's data template for the panel's type, with the panel as its context.
    /// </summary>
    private static T WithTemplatedView<T>(T dock) where T : Tool
    {
        dock.Content = new Func<IServiceProvider, object>(_ =>
        {
            // The first application data template that matches the panel builds the view; First
            // throws if none matches.
            var view = Avalonia.Application.Current!.DataTemplates.First(template => template.Match(dock)).Build(dock)!;
            view.DataContext = dock;
            return new Avalonia.Controls.Templates.TemplateResult<Control>(view, null!);
        });
        return dock;
    }

    public override void InitLayout(IDockable layout)
    {
        base.InitLayout(layout);
        _defaultSignature ??= Signature(layout);
        // Every initialised layout starts with the explorer expanded and announces that state.
        SetProjectExplorerCollapsed(false);
        Reevaluate();
    }

    /// <summary>
    /// The layout counts as default only with no floating windows and the same dock ids in the same
    /// nesting; sizes are not part of the signature.
    /// </summary>
    public bool IsLayoutDefault(DockControl dockRoot) =>
        dockRoot.Layout is IRootDock root && (root.Windows?.Count ?? 0) == 0 && Signature(root) == _defaultSignature;

    /// <summary>Closes the floating windows and rebuilds the default layout with the same panels.</summary>
    public void ResetLayout(DockControl dockRoot)
    {
        if (dockRoot.Layout is IRootDock old)
        {
            // Floating windows are exited first, so their panels can be detached below.
            foreach (var window in old.Windows?.ToList() ?? [])
            {
                window.Exit();
            }
        }

        // The panels are detached from their old docks before CreateLayout adds the same instances
        // to new tool docks.
        foreach (var dockable in new IDockable?[] { _projectExplorer, _plottingSection, _map, _soundingPlot })
        {
            if (dockable?.Owner is IDock owner)
            {
                owner.VisibleDockables?.Remove(dockable);
            }
        }

        // The sounding plot is dropped, and EnsureSoundingPlotDock creates a new one when it is
        // next asked for.
        _soundingPlot = null;
        var layout = CreateLayout();
        dockRoot.Layout = layout;
        InitLayout(layout);
    }

    public void CollapseProjectExplorer()
    {
        if (_projectExplorer is null || IsProjectExplorerCollapsed)
        {
            return;
        }

        HideDockable(_projectExplorer);
        SetProjectExplorerCollapsed(true);
    }

    public void ExpandProjectExplorer()
    {
        if (_projectExplorer is null || !IsProjectExplorerCollapsed)
        {
            return;
        }

        RestoreDockable(_projectExplorer);
        // The open animation is queued after the explorer is restored and before listeners hear of
        // the change.
        _projectExplorer.QueueOpenAnimation();
        SetProjectExplorerCollapsed(false);
    }

    /// <summary>Returns a panel from a floating window to the dock it started in.</summary>
    public void DockHome(IDockable dockable)
    {
        // Nothing happens when the panel has no recorded home or is already in it.
        if (!_homes.TryGetValue(dockable, out var home) || ReferenceEquals(dockable.Owner, home))
        {
            return;
        }

        if (dockable.Owner is IDock)
        {
            RemoveDockable(dockable, true);
        }

        AddDockable(home, dockable);
        SetActiveDockable(dockable);
        Reevaluate();
    }

    /// <summary>The sounding plot is put away, so it can come back where it was.</summary>
    public void HideSoundingPlot(IDockable dockable)
    {
        // The plot is brought home before it is removed, so a floating sounding plot does not stay
        // in its window.
        DockHome(dockable);
        RemoveDockable(dockable, true);
        Reevaluate();
    }

    public ISoundingPlotHostViewModel EnsureSoundingPlotDock()
    {
        if (_soundingPlot is null)
        {
            // Created once per layout; GetRequiredService throws if the host view model is not
            // registered.
            _soundingPlot = WithTemplatedView(new SoundingPlotDock(_services.GetRequiredService<ISoundingPlotHostViewModel>(), this));
        }

        // The plot opens in the map's tool dock, beside the map, and that dock becomes its home.
        // With no layout built yet, _mapDock is null and the plot is not placed.
        if (!IsSoundingPlotDockOpen && _mapDock is not null)
        {
            _homes[_soundingPlot] = _mapDock;
            AddDockable(_mapDock, _soundingPlot);
        }

        // The plot is activated only when it was actually placed in a dock.
        if (_soundingPlot.Owner is not null)
        {
            SetActiveDockable(_soundingPlot);
        }

        return _soundingPlot.Inner;
    }

    public ISoundingPlotHostViewModel? TryGetOpenSoundingPlotHost() => IsSoundingPlotDockOpen ? _soundingPlot!.Inner : null;

    public void BeginFloatingHostDockDrag(Window host) => _draggingHosts.Add(host);

    public void EndFloatingHostDockDrag(Window host)
    {
        _draggingHosts.Remove(host);
        Reevaluate();
    }

    /// <summary>
    /// Tells each docked panel which main window edges it touches: the layout's outer sides pass
    /// down to the first and last child of each split, along the split's direction.
    /// </summary>
    public void RefreshMainWindowEdgeMargins(IDock? layout)
    {
        if (layout is not null)
        {
            // The root touches all four edges. Example, for the default layout: the explorer gets
            // Left|Top|Bottom, the right column Top|Right|Bottom, the plotting section inside it
            // Top|Right, and the map Right|Bottom.
            MarkEdges(layout, MainWindowDockEdge.Left | MainWindowDockEdge.Top | MainWindowDockEdge.Right | MainWindowDockEdge.Bottom);
        }
    }

    public override void OnDockableDocked(IDockable? dockable, DockOperation operation)
    {
        base.OnDockableDocked(dockable, operation);
        Reevaluate();
    }

    public override void OnDockableUndocked(IDockable? dockable, DockOperation operation)
    {
        base.OnDockableUndocked(dockable, operation);
        Reevaluate();
    }

    public override void OnWindowClosed(IDockWindow? window)
    {
        base.OnWindowClosed(window);
        Reevaluate();
    }

    private IDock ToolDock(string id, double proportion, DockableWithCommands? dockable)
    {
        var dock = new ToolDock
        {
            Id = id,
            Proportion = proportion,
            VisibleDockables = CreateList<IDockable>(),
            CanCloseLastDockable = false,
        };
        if (dockable is not null)
        {
            dock.VisibleDockables.Add(dockable);
            dock.ActiveDockable = dockable;
            _homes[dockable] = dock;
        }

        return dock;
    }

    private IDock Split(string id, Orientation orientation, double proportion, IDock first, IDock second)
    {
        var dock = new ProportionalDock
        {
            Id = id,
            Orientation = orientation,
            Proportion = proportion,
            VisibleDockables = CreateList<IDockable>(first, new ProportionalDockSplitter(), second),
        };
        return dock;
    }

    private void MarkEdges(IDockable dockable, MainWindowDockEdge sides)
    {
        switch (dockable)
        {
            case DockableWithCommands panel:
                panel.SetMainWindowEdgeSides(sides);
                break;
            case IProportionalDock split when split.VisibleDockables is { } children:
                // Splitters are skipped so that the first and last indexes refer to real panes.
                var parts = children.Where(c => c is not IProportionalDockSplitter).ToList();
                bool horizontal = split.Orientation == Orientation.Horizontal;
                for (int i = 0; i < parts.Count; i++)
                {
                    var childSides = sides;
                    if (i > 0)
                    {
                        // Every child after the first loses the leading edge along the split's
                        // direction, and every child before the last loses the trailing edge.
                        childSides &= horizontal ? ~MainWindowDockEdge.Left : ~MainWindowDockEdge.Top;
                    }

                    if (i < parts.Count - 1)
                    {
                        childSides &= horizontal ? ~MainWindowDockEdge.Right : ~MainWindowDockEdge.Bottom;
                    }

                    MarkEdges(parts[i], childSides);
                }

                break;
            // Other docks, such as tool docks, pass the same edges to each child, so tabbed panels
            // share them.
            case IDock dock when dock.VisibleDockables is { } children:
                foreach (var child in children)
                {
                    MarkEdges(child, sides);
                }

                break;
        }
    }

    private void SetProjectExplorerCollapsed(bool collapsed)
    {
        IsProjectExplorerCollapsed = collapsed;
        ProjectExplorerCollapsedChanged?.Invoke(collapsed);
    }

    /// <summary>Recomputes whether all primary panels are out of the main window, unless a floating window is being dragged.</summary>
    private void Reevaluate()
    {
        if (_layout is null || _draggingHosts.Count > 0)
        {
            return;
        }

        // Only the plotting section and the map count as primary; the explorer and the sounding
        // plot are not included.
        var primaries = new IDockable?[] { _plottingSection, _map }.OfType<IDockable>().ToList();
        // A panel counts as undocked when it has no root or its root is not the main layout. With
        // no primaries at all, the result is always false.
        bool allUndocked = primaries.Count > 0 && primaries.All(p => FindRoot(p, _ => true) is not { } root || !ReferenceEquals(root, _layout));
        if (allUndocked != _allPrimaryUndocked)
        {
            _allPrimaryUndocked = allUndocked;
            AllPrimaryUndockedChanged?.Invoke(allUndocked);
        }
    }

    /// <summary>
    /// Writes ids with children nested in brackets, each child followed by a comma and splitters
    /// skipped. Example: a dock "A" whose children are "B" and "C" gives "A[B,C,]".
    /// </summary>
    private static string Signature(IDockable dockable)
    {
        var text = new StringBuilder(dockable.Id);
        if (dockable is IDock { VisibleDockables: { } children })
        {
            text.Append('[');
            foreach (var child in children.Where(c => c is not IProportionalDockSplitter))
            {
                text.Append(Signature(child)).Append(',');
            }

            text.Append(']');
        }

        return text.ToString();
    }
}
