/*
 * Builds dock host windows, giving each one a fresh service scope and a ShellViewModel resolved
 * from that scope and put into host-window mode before the window receives it.
 */
using Dock.Model.Avalonia.Controls;
using Dock.Model.Core;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.ViewModels.ViewModels;
using MITEVEX.ViewModels.ViewModels.Docking;

namespace MITEVEX.Views.Views.Docking;

public class DockFactoryService : IDockFactoryService
{
    private readonly IServiceProvider _provider;

    public DockFactoryService(IServiceProvider provider)
    {
        _provider = provider;
    }

    public IHostWindow? CreateHostWindow()
    {
        // The scope is not disposed here; it is handed to the window as OwnedServiceScope.
        var scope = _provider.CreateScope();
        var shellContext = scope.ServiceProvider.GetRequiredService<ShellViewModel>();
        shellContext.SetContextAsHostWindow();

        var res = new SwHostWindow
        {
            OwnedServiceScope = scope, 
            ShellContext = shellContext
        };
        return res;
    }
}
