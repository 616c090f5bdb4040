/*
 * Dock panel hosting the project explorer view model. Add-project is forwarded to the view model,
 * and collapsing is handled by the DockFactory. Two flags are set from outside: whether collapsing
 * is allowed, a direct Avalonia property that bindings can follow, and a one-shot open-animation
 * request. QueueOpenAnimation raises the request and ConsumePendingOpenAnimation reads and clears
 * it, so each request is reported once.
 */
using CommunityToolkit.Mvvm.Input;
using TEMImage.Lang;
using TEMImage.Shared.UI.Abstractions;

namespace TEMImage.Shared.UI.Docking; 

public class ProjectExplorerDock : DockableWithCommands {
    public static readonly Avalonia.DirectProperty<ProjectExplorerDock, bool> CanCollapseProjectExplorerProperty =
        Avalonia.AvaloniaProperty.RegisterDirect<ProjectExplorerDock, bool>(nameof(CanCollapseProjectExplorer), o => o.CanCollapseProjectExplorer);

    private bool _canCollapseProjectExplorer = true;

    public IProjectExplorerHostViewModel Inner { get; }
    public IAsyncRelayCommand AddProjectCommand => this.Inner.AddProjectCommand;
    public IRelayCommand CollapseProjectExplorerCommand { get; }
    public bool HasPendingOpenAnimation { get; private set; }
    public bool CanCollapseProjectExplorer {
        get => this._canCollapseProjectExplorer;
        // This raises the property change so that bindings such as the collapse button's enabled
        // state are notified. HasPendingOpenAnimation sends no notification.
        private set => this.SetAndRaise(CanCollapseProjectExplorerProperty, ref this._canCollapseProjectExplorer, value);
    }

    public ProjectExplorerDock(IProjectExplorerHostViewModel vm, DockFactory factory) : base(factory) {
        this.Inner = vm;
        // The command calls the factory directly and does not check CanCollapseProjectExplorer, so
        // it is up to the view to disable it through that property.
        this.CollapseProjectExplorerCommand = new RelayCommand(factory.CollapseProjectExplorer);

        this.Id = "ProjectExplorer";
        this.Title = TEMImage.Lang.Resources.Dock_Projects;
        this.CanClose = true;
        this.CanDrag = true;
        this.CanFloat = true;
        this.CanPin = false;
    }

    public void SetCanCollapseProjectExplorer(bool canCollapse) {
        this.CanCollapseProjectExplorer = canCollapse;
    }

    public void QueueOpenAnimation() {
        this.HasPendingOpenAnimation = true;
    }

    /// <summary>
    /// Only the first call after QueueOpenAnimation returns true. Queuing twice before consuming
    /// still yields a single true, and the next call returns false.
    /// </summary>
    public bool ConsumePendingOpenAnimation() {
        if (!this.HasPendingOpenAnimation) {
            return false;
        }

        this.HasPendingOpenAnimation = false;
        return true;
    }
}
