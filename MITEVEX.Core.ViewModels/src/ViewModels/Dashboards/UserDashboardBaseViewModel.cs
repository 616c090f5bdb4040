/*
 * Base for user-built dashboards. Each instance starts with a fresh random LayoutId, which is a
 * required data member. SetLayoutId lets a caller replace it so the dashboard refers to an
 * existing layout id.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Runtime.Serialization;

namespace MITEVEX.Core.ViewModels.ViewModels.Dashboards;

public abstract class UserDashboardBaseViewModel : DashboardViewModel
{
    [DataMember(IsRequired = true)]
    public override Guid LayoutId { get; protected set; } = Guid.NewGuid();

    protected UserDashboardBaseViewModel(IServiceScope scope, DashboardType dashboardType, string title, string iconResourceKey) :
        base(scope, dashboardType, title, iconResourceKey)
    {
    }

    protected UserDashboardBaseViewModel(IServiceProvider provider, DashboardType dashboardType, string title, string iconResourceKey) :
        base(provider, dashboardType, title, iconResourceKey)
    {
    }

    public void SetLayoutId(Guid layoutId)
    {
        LayoutId = layoutId;
    }
}
