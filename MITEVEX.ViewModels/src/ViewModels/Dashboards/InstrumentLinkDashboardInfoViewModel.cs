/*
 * Extends the dashboard entry for instrument link dashboards with an editable title and opens tabs
 * holding an InstrumentLinkDashboardViewModel taken from the service provider. The title is copied
 * from the model and then kept in step with it through a WhenAnyValue binding. The binding is held
 * in _subscriptions until Dispose. EditCommand and SaveNameCommand toggle edit mode, and saving
 * writes the edited title to the model and to any open tab, then queues a save through the
 * manager.
 */
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI.Binding;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.Core.ViewModels.ViewModels.Editing;

namespace MITEVEX.ViewModels.ViewModels.Dashboards
{
    using ReactiveUI;
    /// <summary>
    /// A dashboard info record for an instrument link dashboard (a dashboard of connections between two instruments)
    /// Used when using the dashboard browser to open an instrument link dashboard via the "Connection dashboards" tab.
    /// </summary>
    public partial class InstrumentLinkDashboardInfoViewModel : DashboardInfoViewModel
    {
        private readonly IServiceProvider _provider;
        private readonly ITabManager _tabManager;
        private readonly DashboardManager _manager;
        private readonly InstrumentLinkDashboardInfo _model;
        private CompositeDisposable? _subscriptions;

        public InstrumentLinkDashboardInfoViewModel(IServiceProvider provider, ITabManager tabManager, DashboardManager manager, InstrumentLinkDashboardInfo model, EditScope? editScope = null) :
            base(provider, tabManager, manager, model)
        {
            _provider = provider;
            _tabManager = tabManager;
            _manager = manager;
            _model = model;

            // When no scope is passed, one is created with true.
            EditScope = editScope ?? new EditScope(true);

            EditCommand = ReactiveCommand.Create(EnterEditMode);
            SaveNameCommand = ReactiveCommand.Create(SaveTitle);
            // The title is set once here; the binding below then follows later changes on the
            // model.
            Title = _model.Title;

            _subscriptions = new CompositeDisposable();

            _model.WhenAnyValue(x => x.Title)
                .BindTo(this, x => x.Title)
                .DisposeWith(_subscriptions);
        }
        #region Public Properties

        [ObservableProperty]
        string title = string.Empty;

        [ObservableProperty]
        bool isInEditMode;

        public EditScope EditScope { get; }

        #endregion Public Properties

        #region Commands

        public ICommand EditCommand { get; }
        public ICommand SaveNameCommand { get; }

        #endregion Commands

        #region Public Methods

        public void EnterEditMode()
        {
            IsInEditMode = true;
        }

        protected override UserDashboardBaseViewModel InstantiateDashboard() => _provider.GetRequiredService<InstrumentLinkDashboardViewModel>();

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Writing the model's Title lets the binding push the same value back into Title. An open
        /// tab for this layout is renamed to match, and QueueSave hands persistence to the manager.
        /// </summary>
        private void SaveTitle()
        {
            IsInEditMode = false;
            _model.Title = Title;

            if (_tabManager.FindTab(x =>
                                           x is UserDashboardBaseViewModel dashboardVM &&
                                           dashboardVM.LayoutId == _model.LayoutId) is DocumentViewModel vm)
            {
                vm.Title = Title;
            }
            _manager.QueueSave();
        }
        /// <summary>
        /// base.Dispose detaches the tab manager handlers, then the title binding is disposed. A
        /// repeated call finds _subscriptions null and skips it.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            _subscriptions?.Dispose();
            _subscriptions = null;
        }

        #endregion Private Methods
    }
}
