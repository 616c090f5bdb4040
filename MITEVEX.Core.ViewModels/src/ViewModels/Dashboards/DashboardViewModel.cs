/*
 * Abstract base for a dashboard document that owns a dock layout built by a DashboardFactory and
 * keeps it in step with a layout-template selector. On initialisation it fills the widget catalog
 * from the subclass and then picks a layout. The first choice is the saved layout, then the
 * selected template, then the favourite template for the dashboard type, then the default layout
 * built from the catalog. Any load failure falls back to the default layout. Selection and focus
 * pause or resume widgets and start or stop auto-save, and moving or closing a dockable marks the
 * layout as diverged from its template. Layout replacement and template saves are serialised
 * through a one-slot semaphore, and closing unhooks events, optionally saves, closes widgets and
 * disposes the owned scope.
 */
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Dock.Model.Controls;
using Dock.Model.Core;
using Dock.Model.Core.Events;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using DynamicData.Binding;
using DynamicData;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards.Templates;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Core.ViewModels.ViewModels.Documents;

namespace MITEVEX.Core.ViewModels.ViewModels.Dashboards;

public abstract partial class DashboardViewModel : DocumentViewModel
{
    /// <summary>
    /// Set only at the end of OnInitialized. Until then ResetLayoutToDefault does nothing, and
    /// LoadSelectedLayoutTemplate skips its close-and-load step, so template selection events
    /// raised during start-up cannot replace the layout being loaded.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Holds the auto-save handle only between OnFocused and OnLostFocus. It is disposed and
    /// cleared there and again in OnClosed.
    /// </summary>
    private IDisposable? _autoSaveDisposable;
    /// <summary>
    /// Both subscriptions are created in the constructor and disposed in OnClosed.
    /// </summary>
    private readonly IDisposable? _templateSelectionChanged;
    private readonly IDisposable? _templateUpdated;
    /// <summary>
    /// Non-null only when the scope-taking constructor was used. OnClosed disposes it as its very
    /// last step, so the dashboard owns the scope's lifetime.
    /// </summary>
    private readonly IServiceScope? _scope;
    protected readonly DashboardFactory _factory;
    private readonly DashboardTemplateManager _templateManager;
    private readonly DashboardType _dashboardType;
    /// <summary>
    /// Keyed by widget type. If two entries share a type, the later one wins.
    /// </summary>
    protected readonly Dictionary<Type, WidgetInfoViewModel> _widgetCatalog = new();
    /// <summary>
    /// Initial count 1, so only one of ResetLayoutToDefault, LoadLayoutTemplateAsync and
    /// SaveLayoutAndTemplate runs its body at a time. SemaphoreSlim is not reentrant, so none of
    /// these may call another of them while holding it.
    /// </summary>
    private readonly SemaphoreSlim _layoutSemaphore = new(1);

    /// <summary>
    /// Read by OnClosed to decide whether the layout is saved one last time.
    /// </summary>
    public bool SaveOnClose { get; set; } = true;

    /// <summary>
    /// Delegates to the provider constructor with the scope's provider, then keeps the scope so
    /// OnClosed can dispose it.
    /// </summary>
    protected DashboardViewModel(
        IServiceScope scope,
        DashboardType dashboardType,
        string title,
        string iconResourceKey)
        : this(scope.ServiceProvider, dashboardType, title, iconResourceKey)
    {
        _scope = scope;
    }

    /// <summary>
    /// The factory must exist before Layout is created from it. Because CreateDashboardFactory is
    /// virtual and called here, a subclass override runs before the subclass constructor body.
    /// </summary>
    protected DashboardViewModel(
        IServiceProvider provider,
        DashboardType dashboardType,
        string title,
        string iconResourceKey)
        : base(title, iconResourceKey)
    {
        _dashboardType = dashboardType;
        _templateManager = provider.GetRequiredService<DashboardTemplateManager>();
        _factory = CreateDashboardFactory(provider);
        _factory.DockableAdded += FactoryOnDockableAdded;
        _factory.DockableRemoved += FactoryOnDockableRemoved;
        
        ServiceProvider = provider;
        // A null layout from the factory aborts construction.
        Layout = _factory.CreateLayout() ?? throw new InvalidOperationException();
        AddWidgetsFlyout = new AddWidgetsFlyoutViewModel(Layout, provider, LimitWidgetsToOneOfEach);
        
        SaveLayoutCommand = ReactiveCommand.CreateFromTask<bool>(async () =>
        {
            return await SaveCurrentLayoutAndTemplate();
        });
        ResetLayoutCommand = ReactiveCommand.CreateFromTask(async () => await ResetLayoutToDefault());
        UpdateTemplateSelectorCommand = ReactiveCommand.Create(UpdateTemplateSelector);
        // The virtual DefaultTemplateName is read here, during base construction, and used as the
        // name until a template is known.
        SelectedLayoutName = DefaultTemplateName;
        // The selector is handed delegates back into this class. Saves, save-as-new and dialog
        // lookups it triggers therefore run against this dashboard's layout.
        TemplateSelector = new DashboardTemplateSelectorViewModel(
            _dashboardType,
            _templateManager,
            DefaultTemplateName,
            TryGetOverlayDialogService,
            SaveCurrentLayoutAndTemplate,
            SaveNewLayoutTemplate,
            ShowDefaultTemplateInSelector,
            BuiltInTemplates);
        // Each selection the selector publishes goes to OnTemplateSelectionChanged, which decides
        // whether to keep, reset or load a layout.
        _templateSelectionChanged = TemplateSelector.TemplateSelected.Subscribe(OnTemplateSelectionChanged);
        // AutoRefresh on Name turns a template rename into a refresh change. Removals are skipped,
        // and every other change hands the current item to OnTemplateUpdated, which acts only when
        // that item is the selected template.
        _templateUpdated = TemplateSelector.Templates
            .ToObservableChangeSet()
            .AutoRefresh(template => template.Name)
            .Do(changeSet =>
            {
                foreach (var change in changeSet)
                {
                    if (change.Reason == ListChangeReason.Remove)
                    {
                        continue;
                    }

                    OnTemplateUpdated(change.Item.Current);
                }
            })
            .Subscribe();

        // Any user move or close of a dockable marks the current layout as diverged from its
        // template.
        _factory.DockableMoved += OnLayoutItemMoved;
        _factory.DockableClosed += OnLayoutItemClosed;
    }

    /// <summary>
    /// Hook for subclasses, called for each widget the factory initialises, after the widget's
    /// Dashboard has been set.
    /// </summary>
    protected virtual void OnInitialiseWidget(WidgetViewModel widget) { }

    /// <summary>
    /// Passed to the factory as its initialise callback. Dockables that are not widgets are
    /// ignored.
    /// </summary>
    protected void InitialiseDockable(DockableViewModel dockable)
    {
        if (dockable is WidgetViewModel widget)
        {
            widget.Dashboard = this;
            OnInitialiseWidget(widget);
        }
    }

    /// <summary>
    /// When this is empty or whitespace, ResetLayoutToDefault resets without asking for
    /// confirmation.
    /// </summary>
    protected abstract string ResetConfirmationMessage { get; }

    public abstract Guid LayoutId { get; protected set; }

    /// <summary>
    /// Subclasses add entries to the list. InitialiseWidgetInfo then copies them into the catalog
    /// and the flyout.
    /// </summary>
    protected abstract void InitialiseWidgetInformation(IList<WidgetInfoViewModel> widgetInfo);

    [ObservableProperty]
    private InstrumentLinkColor _previewedLinkColor;

    public event EventHandler? WidgetsChanged;

    [ObservableProperty]
    private IRootDock? _layout;

    [ObservableProperty]
    private object? _headerContent;

    [ObservableProperty]
    private bool _isDashboardInitialized;

    [ObservableProperty]
    private bool _isLayoutDivergedFromTemplate;

    [ObservableProperty]
    public partial string SelectedLayoutName { get; protected set; } = string.Empty;

    /// <summary>
    /// Null means the default layout is shown rather than a saved template.
    /// </summary>
    [ObservableProperty]
    protected partial Guid? SelectedTemplateLayoutId { get; set; }

    [ObservableProperty]
    [IgnoreDataMember]
    public partial DashboardTemplateSelectorViewModel TemplateSelector { get; private set; }

    protected IServiceProvider ServiceProvider { get; }

    /// <summary>
    /// Gates whether OnInitialized syncs the template selector and whether saving goes through
    /// templates or saves only the layout.
    /// </summary>
    public bool CanUseLayoutTemplates { get; init; }

    public AddWidgetsFlyoutViewModel AddWidgetsFlyout { get; set; }

    public virtual bool LimitWidgetsToOneOfEach => true;

    /// <summary>
    /// Recomputed on every read from the factory. Change notifications are raised by hand when
    /// dockables are added or removed and when Layout changes.
    /// </summary>
    public bool IsEmpty => !GetWidgets().Any();

    public virtual bool ShowWidgetInstrumentSelection => true;

    public virtual bool ShowDashboardOptions => false;

    [ObservableProperty]
    private bool _hideInstrumentsInWidgets;

    public virtual bool ShowBuiltInTemplatesSelection => false;

    public virtual ICommand? ApplyBuiltInTemplateCommand => null;

    protected virtual bool ShowDefaultTemplateInSelector => true;

    protected virtual string DefaultTemplateName => "Default";

    protected virtual IEnumerable<(string Name, Guid Id)> BuiltInTemplates => [];

    public ICommand ResetLayoutCommand { get; }

    /// <summary>
    /// LayoutId is passed as a lambda, so the factory reads its current value each time rather than
    /// the value at construction.
    /// </summary>
    protected virtual DashboardFactory CreateDashboardFactory(IServiceProvider provider) =>
        new(provider, () => LayoutId, ConfigureDefaultLayout, InitialiseDockable);

    public ICommand UpdateTemplateSelectorCommand { get; }

    public ICommand SaveLayoutCommand { get; }

    public IEnumerable<WidgetViewModel> GetWidgets() => _factory.GetAllWidgets();

    /// <summary>
    /// Thumbnails are refreshed first, then the flyout is told the types of the widgets already on
    /// the dashboard.
    /// </summary>
    public void PrepareAddWidgetsFlyout()
    {
        UpdateWidgetThumbnail();
        AddWidgetsFlyout.PrepareForOpen(GetWidgets().Select(widget => widget.GetType()));
    }

    /// <summary>
    /// Adapts the factory's two-argument callback to the abstract overload by supplying _factory.
    /// </summary>
    protected void ConfigureDefaultLayout(IDock root, IReadOnlyDictionary<Type, WidgetInfoViewModel> widgetCatalog)
    {
        ConfigureDefaultLayout(_factory, root, widgetCatalog);
    }

    protected abstract void ConfigureDefaultLayout(
        Dock.Model.Core.IFactory factory,
        Dock.Model.Core.IDock root,
        IReadOnlyDictionary<Type, WidgetInfoViewModel> widgetCatalog);

    /// <summary>
    /// The catalog must be filled before loading, because the default layout is built from it.
    /// Template state is pushed to the selector only after loading has settled
    /// SelectedTemplateLayoutId. _isInitialized is set last, and widgets are resumed only if this
    /// dashboard is the active document.
    /// </summary>
    protected override async Task OnInitialized()
    {
        InitialiseWidgetInfo();
        await LoadDashboardLayoutAsync();

        if (CanUseLayoutTemplates)
        {
            TemplateSelector.SetTemplateState(SelectedTemplateLayoutId, IsLayoutDivergedFromTemplate);
            UpdateTemplateSelector();
            SetTemplateLayoutName(SelectedTemplateLayoutId);
        }

        AddWidgetsFlyout.Initialise();
        _isInitialized = true;
        IsDashboardInitialized = true;

        if (IsActiveDocument())
        {
            await NotifyWidgetsResumedAsync();
        }
    }

    /// <summary>
    /// Auto-save runs only while the dashboard has focus.
    /// </summary>
    protected override Task OnFocused()
    {
        _autoSaveDisposable = _factory.StartAutoSave();
        return Task.CompletedTask;
    }

    protected override Task OnLostFocus()
    {
        _autoSaveDisposable?.Dispose();
        _autoSaveDisposable = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Widgets resume after the base selection handling has finished.
    /// </summary>
    protected override async Task OnSelected()
    {
        await base.OnSelected();
        await NotifyWidgetsResumedAsync();
    }

    /// <summary>
    /// Widgets pause after the base deselection handling has finished.
    /// </summary>
    protected override async Task OnDeselected()
    {
        await base.OnDeselected();
        await NotifyWidgetsPausedAsync();
    }

    /// <summary>
    /// Auto-save is stopped and every handler is detached before the optional final save. The
    /// nested finally blocks make sure each later step still runs if an earlier one throws: closing
    /// widgets, then disposing the flyout, then disposing the scope.
    /// </summary>
    protected override async Task OnClosed()
    {
        try
        {
            TemplateSelector.Dispose();
            _factory.AutoSaveEnabled = false;
            _autoSaveDisposable?.Dispose();
            _autoSaveDisposable = null;
            _templateSelectionChanged?.Dispose();
            _templateUpdated?.Dispose();
            _factory.DockableMoved -= OnLayoutItemMoved;
            _factory.DockableClosed -= OnLayoutItemClosed;
            _factory.DockableAdded -= FactoryOnDockableAdded;
            _factory.DockableRemoved -= FactoryOnDockableRemoved;
            if (SaveOnClose)
            {
                await _factory.SaveLayout();
            }
        }
        finally
        {
            try
            {
                await Task.WhenAll(
                    _factory.GetAllWidgets()
                        .OfType<IManageDockableLifetime>()
                        .Select(x => x.OnClosedAsync()));
            }
            finally
            {
                try
                {
                    AddWidgetsFlyout.Dispose();
                }
                finally
                {
                    _scope?.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Every info entry receives the factory reference. The flyout gets the full list as returned,
    /// even when the catalog collapsed entries with a duplicate type.
    /// </summary>
    private void InitialiseWidgetInfo()
    {
        var widgets = new List<WidgetInfoViewModel>();
        InitialiseWidgetInformation(widgets);
        foreach (var widgetInfo in widgets)
        {
            _widgetCatalog[widgetInfo.WidgetType] = widgetInfo;
            widgetInfo.Factory = _factory;
        }

        AddWidgetsFlyout.AddWidgetInfo(widgets);
    }

    /// <summary>
    /// A null selection is ignored.
    /// </summary>
    private void OnTemplateSelectionChanged(DashboardTemplateSelectorItemViewModel? selected)
    {
        if (selected == null)
        {
            return;
        }
        
        // The selector fell back to the default entry after a template was deleted. The current
        // layout is kept and marked as diverged under the new selection instead of being reloaded.
        if (TemplateSelector.DefaultSelectedByDeletion)
        {
            TemplateSelector.DefaultSelectedByDeletion = false;
            SelectedTemplateLayoutId = selected.Id;
            SelectedLayoutName = DefaultTemplateName;
            TemplateSelector.SetLayoutDivergedFromTemplate(selected.Id, true);
            IsLayoutDivergedFromTemplate = true;
            return;
        }
        
        // The header entry resets to the default layout, with confirmation, while any other entry
        // loads that template by id.
        if (selected.IsHeaderTemplateInfo)
        {
            ResetLayoutToDefault();
        }
        else
        {
            LoadSelectedLayoutTemplate(selected.Id);
        }
    }
    
    /// <summary>
    /// Only a rename of the currently selected template changes SelectedLayoutName. Exceptions are
    /// logged and never escape into the change-set pipeline.
    /// </summary>
    private void OnTemplateUpdated(DashboardTemplateSelectorItemViewModel? itemCurrent)
    {
        try
        {
            if (itemCurrent == null)
            {
                return;
            }

            if (SelectedTemplateLayoutId == itemCurrent.Id)
            {
                SelectedLayoutName = itemCurrent.Name;
            }
        }
        catch (Exception e)
        {
            Logger?.LogError(e.ToString());
        }
    }

    /// <summary>
    /// The flag is set against whatever SelectedTemplateLayoutId holds, including null when no
    /// template is selected.
    /// </summary>
    private void OnLayoutItemMoved(object sender, DockableMovedEventArgs args)
    {
        try
        {
            SetLayoutDivergedFromTemplate(true);
        }
        catch (Exception e)
        {
            Logger?.LogError(e.ToString());
        }
    }

    /// <summary>
    /// Same rule as a move: closing any dockable marks the layout as diverged. Errors are logged.
    /// </summary>
    private void OnLayoutItemClosed(object? sender, DockableClosedEventArgs args)
    {
        try
        {
            SetLayoutDivergedFromTemplate(true);
        }
        catch (Exception e)
        {
            Logger?.LogError(e.ToString());
        }
    }

    /// <summary>
    /// Pauses every IDockableWidgetViewModel in parallel. With no such widgets the returned task
    /// completes at once.
    /// </summary>
    private Task NotifyWidgetsPausedAsync()
    {
        return Task.WhenAll(
            _factory.GetAllWidgets()
                .OfType<IDockableWidgetViewModel>()
                .Select(x => x.DockableContent.PauseAsync()));
    }

    /// <summary>
    /// The resume counterpart of NotifyWidgetsPausedAsync, also run in parallel across widgets.
    /// </summary>
    protected Task NotifyWidgetsResumedAsync()
    {
        return Task.WhenAll(
            _factory.GetAllWidgets()
                .OfType<IDockableWidgetViewModel>()
                .Select(x => x.DockableContent.ResumeAsync()));
    }

    /// <summary>
    /// ToArray fixes the set of widgets before any OnClosedAsync call starts.
    /// </summary>
    protected Task CloseCurrentWidgetsAsync()
    {
        return Task.WhenAll(
            _factory.GetAllWidgets()
                .OfType<IManageDockableLifetime>()
                .ToArray()
                .Select(x => x.OnClosedAsync()));
    }

    /// <summary>
    /// True only when the owner is a document dock whose active dockable is this dashboard.
    /// </summary>
    private bool IsActiveDocument()
    {
        return Owner is IDocumentDock documentDock && documentDock.ActiveDockable == this;
    }

    /// <summary>
    /// An async void event handler, so exceptions are caught and logged here because they cannot
    /// reach the caller. IsEmpty and WidgetsChanged fire for every added dockable. A new widget is
    /// resumed only when this dashboard is active, so widgets added to a background dashboard stay
    /// paused.
    /// </summary>
    private async void FactoryOnDockableAdded(object? sender, DockableAddedEventArgs e)
    {
        try
        {
            OnPropertyChanged(nameof(IsEmpty));
            WidgetsChanged?.Invoke(this, EventArgs.Empty);
            if (!IsActiveDocument())
            {
                return;
            }

            if (e.Dockable is IDockableWidgetViewModel dockableWidget)
            {
                await dockableWidget.DockableContent.ResumeAsync();
            }
        }
        catch (Exception exception)
        {
            Logger?.LogError(exception.ToString());
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    /// <summary>
    /// Mirrors the add handler. A removed widget is paused only when this dashboard is the active
    /// document.
    /// </summary>
    private async void FactoryOnDockableRemoved(object? sender, DockableRemovedEventArgs e)
    {
        try
        {
            OnPropertyChanged(nameof(IsEmpty));
            WidgetsChanged?.Invoke(this, EventArgs.Empty);
            if (!IsActiveDocument())
            {
                return;
            }

            if (e.Dockable is IDockableWidgetViewModel dockableWidget)
            {
                await dockableWidget.DockableContent.PauseAsync();
            }
        }
        catch (Exception exception)
        {
            Logger?.LogError(exception.ToString());
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    /// <summary>
    /// Does nothing before initialisation. The confirmation dialog appears only when a local
    /// overlay dialog service is found and ResetConfirmationMessage has text, and any answer other
    /// than Yes cancels. Under the semaphore, widgets are closed, the default layout is rebuilt
    /// from the catalog, the template is cleared and widgets are resumed whether or not this is the
    /// active document. Errors are logged, and the semaphore is always released.
    /// </summary>
    private async Task ResetLayoutToDefault()
    {
        if (!_isInitialized)
        {
            return;
        }

        var overlayDialog = this.GetService<IOverlayDialogService>(OverlayScope.Local);
        if (overlayDialog != null &&
            !string.IsNullOrWhiteSpace(ResetConfirmationMessage))
        {
            var confirmed = await overlayDialog.ShowMessage(
                "Reset Layout",
                ResetConfirmationMessage + Environment.NewLine + "Would you like to continue?",
                "Yes",
                "No");
            if (confirmed != DialogResult.Yes)
            {
                return;
            }
        }

        await _layoutSemaphore.WaitAsync();
        try
        {
            await CloseCurrentWidgetsAsync();
            AddWidgetsFlyout.Reset();
            var defaultLayout = _factory.CreateDefaultLayout(_widgetCatalog);
            Layout = defaultLayout;
            _factory.InitLayout(defaultLayout);
            AddWidgetsFlyout.AddMissingAvailableWidgets(_widgetCatalog);
            AddWidgetsFlyout.Initialise();
            SelectedTemplateLayoutId = null;
            SelectedLayoutName = DefaultTemplateName;
            IsLayoutDivergedFromTemplate = false;
            await NotifyWidgetsResumedAsync();
        }
        catch (Exception e)
        {
            Logger?.LogError(e.ToString());
        }
        finally
        {
            _layoutSemaphore.Release();
        }
    }

    /// <summary>
    /// Fallback order, for example: with no saved layout, no selected template and a favourite
    /// template G for this dashboard type, template G is loaded. Any exception falls to
    /// ResetTemplateToDefaultLayoutOnError with the dashboard's own LayoutId as the template id.
    /// </summary>
    private async Task LoadDashboardLayoutAsync()
    {
        try
        {
            await CloseCurrentWidgetsAsync();
            var layout = await _factory.LoadLayoutAsync();
            if (layout != null)
            {
                Layout = layout;
                _factory.InitLayout(layout);
                return;
            }

            if (SelectedTemplateLayoutId != null)
            {
                await LoadLayoutTemplateAsync(SelectedTemplateLayoutId.Value);
                return;
            }
            
            var favouriteId = _templateManager.GetFavouriteTemplateForNewDashboard(_dashboardType);
            if (favouriteId != null)
            {
                await LoadLayoutTemplateAsync(favouriteId.Value);
                return;
            }

            var defaultLayout = _factory.CreateDefaultLayout(_widgetCatalog);
            Layout = defaultLayout;
            _factory.InitLayout(Layout);
        }
        catch (Exception exception)
        {
            ResetTemplateToDefaultLayoutOnError(LayoutId, exception.Message);
        }
    }

    /// <summary>
    /// A null id resets to the default layout. During initialisation only the resume step runs,
    /// because OnInitialized loads the layout itself.
    /// </summary>
    private async Task LoadSelectedLayoutTemplate(Guid? layoutId)
    {
        try
        {
            if (layoutId.HasValue)
            {
                // Will ignore during initialisation as this is handled with the async initialisation method
                if (_isInitialized)
                {
                    await CloseCurrentWidgetsAsync();
                    await LoadLayoutTemplateAsync(layoutId.Value);
                }

                await NotifyWidgetsResumedAsync();
            }
            else
            {
                await ResetLayoutToDefault();
            }
        }
        catch (Exception e)
        {
            Logger?.LogError(e.ToString());
        }
    }

    /// <summary>
    /// The diverged flag is cleared before loading. On success the template becomes selected and
    /// QueueSave is called. A null layout or an exception both go through the error reset, and the
    /// semaphore is released in every case.
    /// </summary>
    private async Task LoadLayoutTemplateAsync(Guid templateLayoutId)
    {
        await _layoutSemaphore.WaitAsync();
        try
        {
            SetLayoutDivergedFromTemplate(false);
            var layout = await _factory.LoadLayoutAsync(templateLayoutId);
            if (layout != null)
            {
                Layout = layout;
                _factory.InitLayout(Layout);
                SelectedTemplateLayoutId = templateLayoutId;
                // When no built-in template matches, FirstOrDefault returns a default tuple whose
                // Name is null. The name then comes from the template manager, and if that is also
                // null the current name is kept.
                var builtInLayout = BuiltInTemplates.FirstOrDefault(t => t.Id == templateLayoutId);
                SelectedLayoutName = builtInLayout.Name ?? _templateManager.GetLayoutName(templateLayoutId) ?? SelectedLayoutName;
                _factory.QueueSave();
                return;
            }

            ResetTemplateToDefaultLayoutOnError(templateLayoutId, "Template layout file not loaded successfully.");
        }
        catch (Exception e)
        {
            ResetTemplateToDefaultLayoutOnError(templateLayoutId, e.Message);
        }
        finally
        {
            _layoutSemaphore.Release();
        }
    }

    /// <summary>
    /// The default layout is rebuilt, but templateLayoutId stays selected and is not marked as
    /// diverged, so the selector still shows that template over the default content. A failure here
    /// is only logged.
    /// </summary>
    private void ResetTemplateToDefaultLayoutOnError(Guid templateLayoutId, string error)
    {
        try
        {
            Logger?.LogError(
                $"Unable to load state for layout template: " +
                $"{SelectedLayoutName} (LayoutId: {templateLayoutId}). " +
                $"Attempting to reset this template's layout to the default for this dashboard. " +
                $"Error: {error}");
            AddWidgetsFlyout.Reset();
            var layout = _factory.CreateDefaultLayout(_widgetCatalog);
            Layout = layout;
            _factory.InitLayout(layout);
            AddWidgetsFlyout.AddMissingAvailableWidgets(_widgetCatalog);
            AddWidgetsFlyout.Initialise();
            SelectedTemplateLayoutId = templateLayoutId;
            SelectedLayoutName = _templateManager.GetLayoutName(templateLayoutId) ?? SelectedLayoutName;
            IsLayoutDivergedFromTemplate = false;
        }
        catch (Exception e)
        {
            Logger?.LogError("Could not reset the template's layout to default. Error: " + e.Message);
        }
    }

    /// <summary>
    /// Returns the result of CreateNewTemplate, true after a successful save, or false when an
    /// exception is logged.
    /// </summary>
    private async Task<bool> SaveCurrentLayoutAndTemplate()
    {
        try
        {
            if (CanUseLayoutTemplates)
            {
                // The negated property pattern is also true for a null selection. Saving with no
                // selection, a built-in template or the header entry therefore creates a new
                // template instead of overwriting one.
                if (TemplateSelector.SelectedTemplate is not { IsBuiltIn: false, IsHeaderTemplateInfo: false })
                {
                    return await TemplateSelector.CreateNewTemplate();
                }

                SetTemplateLayoutName(SelectedTemplateLayoutId);
                await SaveLayoutAndTemplate(SelectedTemplateLayoutId, SelectedLayoutName);
                SetLayoutDivergedFromTemplate(false);
            }
            else
            {
                await _factory.SaveLayout();
            }
            return true;
        }
        catch (Exception e)
        {
            Logger?.LogError(e.ToString());
        }

        return false;
    }
    
    private void UpdateTemplateSelector()
    {
        try
        {
            TemplateSelector.SetHasTemplates();
        }
        catch (Exception e)
        {
            Logger?.LogError(e.ToString());
        }
    }
    
    /// <summary>
    /// The previously selected template's diverged flag is cleared in the selector before the new
    /// id becomes selected. When name is null, the current SelectedLayoutName is used.
    /// </summary>
    internal async Task<bool> SaveNewLayoutTemplate(Guid id, string? name = null)
    {
        try
        {
            var previousTemplateLayoutId = SelectedTemplateLayoutId;
            await SaveLayoutAndTemplate(id, name ?? SelectedLayoutName);
            TemplateSelector.SetLayoutDivergedFromTemplate(previousTemplateLayoutId, false);
            SelectedTemplateLayoutId = id;
            SetTemplateLayoutName(id);
            SetLayoutDivergedFromTemplate(false);
            return true;
        }
        catch (Exception e)
        {
            Logger?.LogError(e.ToString());
        }

        return false;
    }
    
    /// <summary>
    /// The factory save runs first. A template item is recorded only when an id is given.
    /// Exceptions propagate to the caller after the semaphore is released.
    /// </summary>
    private async Task SaveLayoutAndTemplate(Guid? saveAsGuid, string templateName)
    {
        await _layoutSemaphore.WaitAsync();
        try
        {
            await _factory.SaveLayoutAndTemplate(saveAsGuid);
            if (saveAsGuid.HasValue)
            {
                await _templateManager.SaveTemplateItem(saveAsGuid.Value, templateName, _dashboardType);
            }
        }
        finally
        {
            _layoutSemaphore.Release();
        }
    }

    /// <summary>
    /// A null id gives the default name. Otherwise the built-in name is used, then the manager's
    /// name, and if both are missing the current name is kept.
    /// </summary>
    private void SetTemplateLayoutName(Guid? layoutId)
    {
        if (layoutId == null)
        {
            SelectedLayoutName = DefaultTemplateName;
            return;
        }

        var builtInLayout = BuiltInTemplates.FirstOrDefault(t => t.Id == layoutId);
        var name = builtInLayout.Name ?? _templateManager.GetLayoutName(layoutId.Value);
        SelectedLayoutName = name ?? SelectedLayoutName;
    }

    /// <summary>
    /// Keeps this view model's flag and the selector's entry for the selected id in agreement.
    /// </summary>
    private void SetLayoutDivergedFromTemplate(bool isDiverged)
    {
        IsLayoutDivergedFromTemplate = isDiverged;
        TemplateSelector.SetLayoutDivergedFromTemplate(SelectedTemplateLayoutId, isDiverged);
    }

    /// <summary>
    /// Calls GetThumbnailTheme on each catalog entry and discards the result.
    /// </summary>
    private void UpdateWidgetThumbnail()
    {
        foreach (var widgetInfo in _widgetCatalog)
        {
            widgetInfo.Value.GetThumbnailTheme();
        }
    }

    private IOverlayDialogService? TryGetOverlayDialogService()
    {
        return this.GetService<IOverlayDialogService>(OverlayScope.Local);
    }

    /// <summary>
    /// Runs on every assignment of Layout. It keeps the factory's root in step and raises IsEmpty,
    /// because the widget list is read from the factory.
    /// </summary>
    partial void OnLayoutChanged(IRootDock? value)
    {
        _factory.LayoutRoot = value;
        OnPropertyChanged(nameof(IsEmpty));
    }
}
