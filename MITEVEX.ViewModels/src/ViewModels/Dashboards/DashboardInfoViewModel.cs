/*
 * A base view model for one saved dashboard entry: it tracks whether a tab showing its layout is
 * open, opens or focuses that tab, and deletes the dashboard after the user confirms. The
 * constructor builds the commands and subscribes to three tab manager events, and Dispose detaches
 * those same handlers. Open tabs are matched to this entry by comparing LayoutId on
 * UserDashboardBaseViewModel tabs. Subclasses decide which dashboard view model a new tab holds by
 * implementing InstantiateDashboard.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.Core.ViewModels.ViewModels.Editing;
using MITEVEX.Utilities;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using Microsoft.Extensions.DependencyInjection;

namespace MITEVEX.ViewModels.ViewModels.Dashboards;

/// <summary>
/// This viewmodel is used by the Analyse window add tab context menu and by the dashboard browser on the home page
/// </summary>
public abstract partial class DashboardInfoViewModel : ViewModelBase, IDisposable
{
    private readonly IServiceProvider _provider;
    private readonly ITabManager _tabManager;
    private readonly DashboardManager _manager;
    private readonly DashboardInfo _model;

    protected DashboardInfoViewModel(IServiceProvider provider, ITabManager tabManager, DashboardManager manager, DashboardInfo model)
    {
        _provider = provider;
        _tabManager = tabManager;
        _manager = manager;
        _model = model;

        // The command parameter is the dock context: a MainViewModel or an IRootDock.
        OpenCommand = ReactiveCommand.Create<object>(window =>
        {
            OpenOrSelectDashboardTab(window);
        });

        DeleteCommand = ReactiveCommand.CreateFromTask(DeleteDashboard);

        // Every add, initialise or remove of a document recomputes IsOpen. The tab manager holds
        // these handlers, so Dispose must be called to release this object from it.
        _tabManager.DocumentAdded += OnDocumentCountChanged;
        _tabManager.DocumentInitialised += OnDocumentCountChanged;
        _tabManager.DocumentRemoved += OnDocumentCountChanged;
    }

    #region Public Properties

    public Guid LayoutId => _model.LayoutId;

    [ObservableProperty]
    bool isOpen;

    #endregion Public Properties

    #region Commands

    public ICommand OpenCommand { get; }
    public ICommand DeleteCommand { get; }

    #endregion Commands

    #region Public Methods

    public virtual void Dispose()
    {
        _tabManager.DocumentAdded -= OnDocumentCountChanged;
        _tabManager.DocumentRemoved -= OnDocumentCountChanged;
        _tabManager.DocumentInitialised -= OnDocumentCountChanged;
    }

    #endregion Public Methods

    #region Private Methods

    /// <summary>
    /// IsOpen becomes true when any tab is a UserDashboardBaseViewModel with this LayoutId. It
    /// stays at its default of false until the first of these events fires.
    /// </summary>
    private void OnDocumentCountChanged(object? sender, EventArgs e)
    {
        IsOpen = _tabManager.TabExists(x =>
            x is UserDashboardBaseViewModel dashboardVM &&
            dashboardVM.LayoutId == _model.LayoutId);
    }



    /// <summary>
    /// When newLayoutId is null, an existing tab for this layout is reused. When it is given, the
    /// lookup is skipped, so a new tab is always created with that id. Any other kind of context
    /// fails at the null check, and the exception is logged.
    /// </summary>
    public void OpenOrSelectDashboardTab(object dockContext, Guid? newLayoutId = null)
    {        
        try
        {
            var mainVM = dockContext as MainViewModel;
            var rootdock = dockContext as Dock.Model.Controls.IRootDock;
            var dock = mainVM?.Layout ?? rootdock ?? throw new InvalidOperationException();
            var vm = newLayoutId is null ? _tabManager.FindTab(x =>
                                   x is UserDashboardBaseViewModel dashboardVM &&
                                   dashboardVM.LayoutId == _model.LayoutId) : null;

            if (vm == null)
            {
                var dashboard = InstantiateDashboard();
                // The layout id is set before AddTab, so the tab is matched by LayoutId from the
                // moment it is added.
                dashboard.SetLayoutId(newLayoutId ?? _model.LayoutId);
                vm = dashboard;
                _tabManager.AddTab(dock, vm);
            }

            _tabManager.SelectTab(vm);
        }
        catch (Exception ex)
        {
            // Errors are logged rather than rethrown, so the command itself does not fault.
            GlobalServices.Logger.Error_UI(ex, nameof(OpenOrSelectDashboardTab));
        }
    }

    protected abstract UserDashboardBaseViewModel InstantiateDashboard();

    private async Task DeleteDashboard()
    {
        try
        {
            // The label is "DMA" when the manager's stored info for this id is a DmaDashboardInfo,
            // otherwise "dashboard".
            var type = _manager.GetDashboardInfo<DashboardInfo>(_model.LayoutId) is DmaDashboardInfo ? "DMA" : "dashboard";            

            if (await _provider.GetRequiredService<IWindowDialogService>().ShowDialog(
                                $"Delete {type}",
                                $"Are you sure you want to delete this {type}?",
                                        "Yes",
                                        "No") == DialogResult.Yes)
            {
                // The model is removed first. If no tab shows this layout, the method ends here.
                await _manager.RemoveAsync(_model);

                if (_tabManager.FindTab(x =>
                                  x is UserDashboardBaseViewModel dashboardVM &&
                                  dashboardVM.LayoutId == _model.LayoutId) is not UserDashboardBaseViewModel vm)
                    return;

                // SaveOnClose is cleared before RemoveTab so the tab closes without saving the
                // layout that was just removed.
                vm.SaveOnClose = false;
                _tabManager.RemoveTab(vm);
            }
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(DeleteDashboard));
        }
    }
    #endregion Private Methods
}
