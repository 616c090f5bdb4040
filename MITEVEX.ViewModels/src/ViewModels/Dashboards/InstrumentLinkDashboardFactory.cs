/*
 * Loads dashboard layouts for the instrument-link dashboard. A built-in template id is turned into
 * a newly built root dock that is bound to the held dashboard view model. Any other id, or no id,
 * goes to the base factory's loading. On the built-in path the factory sets the layout root,
 * raises the layout-loaded hook and recounts dockables before returning.
 */
using Dock.Model.Controls;
using Dock.Model.Core;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
namespace MITEVEX.ViewModels.ViewModels.Dashboards;
public class InstrumentLinkDashboardFactory : DashboardFactory
{
    private readonly InstrumentLinkDashboardViewModel _viewModel;
    public InstrumentLinkDashboardFactory(
            IServiceProvider provider,
            Func<Guid> getLayoutId,
            Action<IDock, IReadOnlyDictionary<Type, WidgetInfoViewModel>> configureDefaultLayout,
            Action<DockableViewModel> initialiseAction,
            InstrumentLinkDashboardViewModel viewModel)
            : base(provider, getLayoutId, configureDefaultLayout, initialiseAction)
    {
        _viewModel = viewModel;
    }
    public override async Task<IRootDock?> LoadLayoutAsync(Guid? layoutId = null)
    {
        if (layoutId.HasValue && InstrumentLinkDashboardTemplates.IsBuiltInTemplate(layoutId.Value))
        {
            // The current layout id is read before the template is built and is stamped onto the
            // template afterwards, so the returned root carries the current layout id.
            var savedLayoutId = _getLayoutId();
            if (InstrumentLinkDashboardTemplates.CreateBuiltInTemplate(layoutId.Value, this, _viewModel) is
                { } template)
            {
                LayoutRoot = template;
                OnLayoutLoaded();
                UpdateDockableCount();
                template.Id = savedLayoutId.ToString();
                return template;
            }
        }
        // This path handles a null id, an id that is not a built-in template, and a template
        // builder that returns null.
        return await base.LoadLayoutAsync(layoutId);
    }
}
