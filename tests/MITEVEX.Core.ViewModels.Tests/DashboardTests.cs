/*
 * Opens a test dashboard in a small shell layout, each with services that keep layouts and
 * templates in a new temporary folder. Tests move widgets with the dashboard's Factory as a drop
 * would. They then check the widgets in place, the add-widgets flyout's in-use and offered lists,
 * and the lifetime calls each widget's RecordingContent records. Other tests save a layout or a
 * template and reopen or choose it, check queued auto-saves against a locked file, and replace the
 * overlay so confirmations are answered No. Each wait goes through Dashboards.Until, which runs
 * posted dispatcher work while it polls.
 */
using Avalonia.Headless.XUnit;
using Dock.Model.Core;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;

namespace MITEVEX.Core.ViewModels.Tests;

public class DashboardTests
{
    /// <summary>
    /// A new folder per call keeps one test's saved layouts and templates away from the next.
    /// </summary>
    private static string NewFolder() => Directory.CreateTempSubdirectory("dashboards").FullName;

    [AvaloniaFact]
    public async Task A_widget_dragged_from_the_flyout_joins_the_dashboard_and_removing_it_offers_it_again()
    {
        var dashboard = await Dashboards.OpenAsync(Dashboards.CreateServices(NewFolder()));
        // The default layout holds Alpha alone, so it is the only widget before anything is added.
        var alpha = Assert.IsType<AlphaWidget>(Assert.Single(dashboard.GetWidgets()));
        await Dashboards.Until(() => alpha.Content!.Calls.Contains("start"));

        // The flyout offers what the dashboard lacks; a drop into Alpha's tab group moves it there.
        dashboard.PrepareAddWidgetsFlyout();
        // The flyout's active dock holds placeholders for the widgets the dashboard lacks; with
        // only Alpha in use, Beta's is the single one.
        var offered = (IDock)((IDock)dashboard.AddWidgetsFlyout.Layout).ActiveDockable!;
        var betaInfo = Assert.IsType<WidgetInfoViewModel<BetaWidget>>(Assert.Single(offered.VisibleDockables!));
        var tabs = (IDock)alpha.Owner!;
        // Moving the placeholder into Alpha's tab group next to Alpha is what a drop does; the
        // real BetaWidget appears later, so the test waits for it.
        dashboard.Factory.MoveDockable(offered, tabs, betaInfo, alpha);
        await Dashboards.Until(() => dashboard.GetWidgets().OfType<BetaWidget>().Any());

        var beta = dashboard.GetWidgets().OfType<BetaWidget>().Single();
        Assert.Same(tabs, beta.Owner);
        // The placeholder that was dropped is replaced, so none is left among the dashboard's
        // widgets.
        Assert.DoesNotContain(dashboard.GetWidgets(), w => w is WidgetInfoViewModel);
        Assert.Equal(["Alpha", "Beta"], dashboard.AddWidgetsFlyout.InUseWidgets.Select(w => w.Title));
        Assert.False(dashboard.AddWidgetsFlyout.HasAvailableWidgets);
        // A widget added this way gets initialize before start.
        await Dashboards.Until(() => beta.Content!.Calls.SequenceEqual(["initialize", "start"]));

        // Removing it from the flyout's in-use list closes it and offers it again.
        betaInfo.RemoveWidgetCommand.Execute(null);
        await Dashboards.Until(() => dashboard.AddWidgetsFlyout.HasAvailableWidgets);

        Assert.Same(alpha, Assert.Single(dashboard.GetWidgets()));
        // The removed widget's content records stop after its earlier calls, and its placeholder
        // is back among those offered.
        Assert.Equal(["initialize", "start", "stop"], beta.Content!.Calls);
        Assert.Equal(["Alpha"], dashboard.AddWidgetsFlyout.InUseWidgets.Select(w => w.Title));
        Assert.Contains(betaInfo, offered.VisibleDockables!);
    }

    /// <summary>
    /// Expects a dashboard holding only Alpha, so exactly one placeholder is offered and Single
    /// succeeds.
    /// </summary>
    private static async Task<BetaWidget> AddBetaBesideAlphaAsync(TestDashboard dashboard)
    {
        dashboard.PrepareAddWidgetsFlyout();
        var offered = (IDock)((IDock)dashboard.AddWidgetsFlyout.Layout).ActiveDockable!;
        var alpha = dashboard.GetWidgets().OfType<AlphaWidget>().Single();
        dashboard.Factory.MoveDockable(offered, (IDock)alpha.Owner!, offered.VisibleDockables!.Single(), alpha);
        dashboard.AddWidgetsFlyout.ReleaseAfterClose();
        await Dashboards.Until(() => dashboard.GetWidgets().OfType<BetaWidget>().Any());
        return dashboard.GetWidgets().OfType<BetaWidget>().Single();
    }

    /// <summary>
    /// What a drop on the edge of a tab group does: the widget moves into a new group beside it.
    /// </summary>
    private static void MoveToNewGroup(TestDashboard dashboard, WidgetViewModel widget, DockOperation side)
    {
        var factory = dashboard.Factory;
        var tabs = (IDock)widget.Owner!;
        // The new group starts with an empty list so the widget can be moved into it. The move has
        // no target, and the split then places the group on the given side of the old tab group.
        var group = factory.CreateToolDock();
        group.VisibleDockables = factory.CreateList<IDockable>();
        factory.MoveDockable(tabs, group, widget, null!);
        factory.SplitToDock(tabs, group, side);
    }

    /// <summary>
    /// Groups widgets by owning dock, sorts titles in each group and groups by first title, so
    /// results don't depend on dock order: Alpha and Beta sharing tabs give [["Alpha","Beta"]],
    /// after a split [["Alpha"],["Beta"]].
    /// </summary>
    private static string[][] TabGroups(TestDashboard dashboard) =>
        dashboard.GetWidgets().GroupBy(w => w.Owner).Select(g => g.Select(w => w.Title).Order().ToArray()).OrderBy(g => g[0]).ToArray();

    [AvaloniaFact]
    public async Task A_rearranged_layout_is_saved_and_comes_back_when_the_dashboard_opens_again()
    {
        var services = Dashboards.CreateServices(NewFolder());
        var dashboard = await Dashboards.OpenAsync(services);
        var beta = await AddBetaBesideAlphaAsync(dashboard);
        Assert.Equal([["Alpha", "Beta"]], TabGroups(dashboard));

        MoveToNewGroup(dashboard, beta, DockOperation.Right);
        Assert.Equal([["Alpha"], ["Beta"]], TabGroups(dashboard));
        Assert.True(dashboard.IsLayoutDivergedFromTemplate);
        dashboard.SaveLayoutCommand.Execute(null);
        // Saving writes the layout to a file named after the dashboard's layout id in the
        // services' layout folder; the test waits until it exists.
        await Dashboards.Until(() => File.Exists(Path.Combine(services.LayoutFolder(), $"{dashboard.LayoutId}.json")));

        // Same services and layout id, so the new dashboard reads the saved file; every restored
        // widget belongs to the new dashboard, not the first.
        var reopened = await Dashboards.OpenAsync(services, layoutId: dashboard.LayoutId);
        Assert.Equal([["Alpha"], ["Beta"]], TabGroups(reopened));
        Assert.All(reopened.GetWidgets(), w => Assert.Same(reopened, w.Dashboard));
    }

    [AvaloniaFact]
    public async Task A_layout_saved_as_a_template_is_restored_when_the_template_is_chosen()
    {
        var dashboard = await Dashboards.OpenAsync(Dashboards.CreateServices(NewFolder()), canUseLayoutTemplates: true);
        var beta = await AddBetaBesideAlphaAsync(dashboard);

        dashboard.SaveLayoutCommand.Execute(null);
        // With templates allowed, saving names the layout "New Template" and selects it.
        await Dashboards.Until(() => dashboard.SelectedLayoutName == "New Template");
        var template = dashboard.TemplateSelector.Templates.Single(t => t.Name == "New Template");
        Assert.False(dashboard.IsLayoutDivergedFromTemplate);

        MoveToNewGroup(dashboard, beta, DockOperation.Bottom);
        Assert.True(dashboard.IsLayoutDivergedFromTemplate);
        Assert.True(template.IsLayoutDiverged);

        template.EditCompleteCommand.Execute(null);
        dashboard.TemplateSelector.SpecificItemCommand.Execute(template);
        // Choosing the template rebuilds the layout, so the wait ends when one tab group remains
        // and the old Beta instance is gone.
        await Dashboards.Until(() => TabGroups(dashboard).Length == 1 && !dashboard.GetWidgets().Contains(beta));

        Assert.Equal([["Alpha", "Beta"]], TabGroups(dashboard));
        Assert.False(dashboard.IsLayoutDivergedFromTemplate);
        // The replaced Beta was stopped.
        Assert.Equal(["initialize", "start", "stop"], beta.Content!.Calls);
    }

    [AvaloniaFact]
    public async Task A_placeholder_reordered_inside_the_flyout_stays_a_placeholder()
    {
        var dashboard = await Dashboards.OpenAsync(Dashboards.CreateServices(NewFolder()));
        dashboard.PrepareAddWidgetsFlyout();
        // Removing Alpha leaves both widgets as placeholders in the offered dock.
        dashboard.AddWidgetsFlyout.InUseWidgets.Single().RemoveWidgetCommand.Execute(null);
        var offered = (IDock)((IDock)dashboard.AddWidgetsFlyout.Layout).ActiveDockable!;
        await Dashboards.Until(() => offered.VisibleDockables!.Count == 2);

        var (first, second) = (offered.VisibleDockables![0], offered.VisibleDockables[1]);
        dashboard.Factory.MoveDockable(offered, offered, first, second);
        // No state change marks the reorder as done, so the dispatcher runs for a fixed twenty
        // rounds before the checks.
        for (var i = 0; i < 20; i++)
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }

        Assert.All(offered.VisibleDockables!, d => Assert.IsAssignableFrom<WidgetInfoViewModel>(d));
        Assert.Empty(dashboard.AddWidgetsFlyout.InUseWidgets);
    }

    [AvaloniaFact]
    public async Task An_auto_save_that_fails_on_a_locked_file_keeps_its_layout_queued_and_later_auto_saves_still_run()
    {
        // Saves run on the UI thread that owns the docks, as in the program.
        var mainThread = ReactiveUI.RxApp.MainThreadScheduler;
        // The layout manager is created while the main-thread scheduler posts to this thread's
        // context; the global is restored right after so nothing else keeps this scheduler.
        ReactiveUI.RxApp.MainThreadScheduler = new System.Reactive.Concurrency.SynchronizationContextScheduler(SynchronizationContext.Current!);
        var services = Dashboards.CreateServices(NewFolder());
        var manager = services.GetRequiredService<DockLayoutManager>();
        ReactiveUI.RxApp.MainThreadScheduler = mainThread;
        var factory = new Dock.Model.Avalonia.Factory();
        // Two root docks with new ids name two separate layout files.
        var (first, second) = (factory.CreateRootDock(), factory.CreateRootDock());
        (first.Id, second.Id) = (Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
        string Saved(IDockable layout) => Path.Combine(services.LayoutFolder(), $"{layout.Id}.json");

        // The first auto-save runs five seconds after the queueing, while another holds its file.
        using (new FileStream(Saved(first), FileMode.Create, FileAccess.Write, FileShare.None))
        {
            manager.QueueSave(first);
            // Seven seconds lets the first save attempt run while the stream still holds the file
            // with no sharing.
            await Task.Delay(TimeSpan.FromSeconds(7));
        }

        manager.QueueSave(second);
        // Polls for up to 100 × 100 ms. The first file was left empty by the locking stream, so a
        // non-zero length shows its queued save ran after the lock was released.
        for (var i = 0; i < 100 && !(File.Exists(Saved(second)) && new FileInfo(Saved(first)).Length > 0); i++)
        {
            await Task.Delay(100);
        }

        Assert.True(new FileInfo(Saved(second)).Length > 0);
        Assert.True(new FileInfo(Saved(first)).Length > 0);
    }

    /// <summary>
    /// An overlay that answers No to every question it shows.
    /// </summary>
    private sealed class AnswersNo : IOverlayDialogService
    {
        public bool DismissDialogOnOutsideClick { get; set; }
        public bool DismissDialogOnEscape { get; set; }
        public bool DismissDialogOnWindowDeactivated { get; set; }

        /// <summary>
        /// Closes each dialog with No as soon as it is shown; the content must be a
        /// GenericDialogViewModel or the cast throws.
        /// </summary>
        public IDisposable Show(object content)
        {
            ((GenericDialogViewModel)content).Close(DialogResult.No);
            return System.Reactive.Disposables.Disposable.Empty;
        }

        public void Close()
        {
        }
    }

    [AvaloniaFact]
    public async Task Answering_no_to_saving_a_diverged_layout_discards_it_and_restores_the_template()
    {
        var dashboard = await Dashboards.OpenAsync(Dashboards.CreateServices(NewFolder()), canUseLayoutTemplates: true);
        var beta = await AddBetaBesideAlphaAsync(dashboard);
        dashboard.SaveLayoutCommand.Execute(null);
        await Dashboards.Until(() => dashboard.SelectedLayoutName == "New Template");
        var template = dashboard.TemplateSelector.Templates.Single(t => t.Name == "New Template");
        template.EditCompleteCommand.Execute(null);
        MoveToNewGroup(dashboard, beta, DockOperation.Bottom);
        ((IServiceTarget)dashboard).RegisterService(typeof(IOverlayDialogService), new AnswersNo(), OverlayScope.Local);

        dashboard.TemplateSelector.SpecificItemCommand.Execute(template);
        await Dashboards.Until(() => TabGroups(dashboard).Length == 1);

        // After No, the template's layout is back and nothing diverges.
        Assert.Equal([["Alpha", "Beta"]], TabGroups(dashboard));
        Assert.False(dashboard.IsLayoutDivergedFromTemplate);
    }
}
