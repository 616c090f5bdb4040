using System.Collections.ObjectModel;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.ViewModels.Services;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.SideBar;
using MITEVEX.Utilities;

namespace MITEVEX.ViewModels.ViewModels.DevTools;

/// <summary>
/// Attribute to specify the display name for a dev tool
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class DevToolNameAttribute : Attribute
{
    public string Value { get; }

    public DevToolNameAttribute(string value)
    {
        Value = value;
    }
}

/// <summary>
/// Class that holds registration data for dev tools
/// </summary>
public class DevToolRegistrationType
{
    public Type DevToolType { get; init; }
    public string Name { get; init; }
}

public partial class DevToolsSideBarViewModel : SideBarItemContentBase
{
    private readonly IServiceProvider _serviceProvider;

    public DevToolsSideBarViewModel(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Static collection of all registered Dev Tools
    /// </summary>
    public static ObservableCollection<DevToolRegistrationType> DevTools { get; } = [];

    /// <summary>
    /// Registers a new Dev Tool with the global registry
    /// </summary>
    public static void RegisterDevTool(Type viewModel)
    {
        // Types that don't derive from DevToolViewModelBase are skipped silently. There is no
        // duplicate check, so registering a type twice lists it twice.
        if (!viewModel.IsAssignableTo(typeof(DevToolViewModelBase)))
        {
            return;
        }

        // Use provided name or fall back to type name
        string name = viewModel.GetCustomAttribute<DevToolNameAttribute>()?.Value ?? viewModel.Name;

        var registration = new DevToolRegistrationType
        {
            DevToolType = viewModel,
            Name = name
        };

        DevTools.Add(registration);
    }

    /// <summary>
    /// Without concurrent execution, the command would stay disabled while a modal tool is awaited.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    async Task ShowDevToolWindow(DevToolRegistrationType devToolType)
    {
        TriggerMenuClosure();

        DevToolViewModelBase? devTool = null;

        try
		{
			// GetRequiredService throws when the type is not registered. The catch below logs
			// that.
			if (_serviceProvider.GetRequiredService(devToolType.DevToolType) is not DevToolViewModelBase viewModel)
			{
				return;
			}

			devTool = viewModel;
            var config = new WindowDialogConfig
            {
                Title = devToolType.Name,
                Content = devTool,
                YesText = "Close",
                InitialSize = devTool.InitialSize,
                MinimumSize = devTool.InitialSize, // Use same as initial size for min
                CanMaximize = devTool.CanMaximize
            };

            if (devTool.ShowAsDialog)
            {
                await DesktopServices.WindowDialogService.ShowDialog(config);
            }
            else
            {
                await DesktopServices.WindowDialogService.Show(config);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so the command never faults.
            await GlobalServices.Logger.Error_UI(ex, nameof(ShowDevToolWindow));
        }
        finally
        {
            // Dispose the view model if it supports IDisposable
			try
			{
				// This runs only after the awaited show call returns. devTool is still null if
				// resolution failed, so nothing is disposed then. Dispose errors are logged
				// separately so they can't escape the finally block.
				if (devTool is IDisposable disposable)
				{
					disposable.Dispose();
				}
			}
			catch (Exception disposeEx)
			{
				await GlobalServices.Logger.Error(disposeEx, nameof(ShowDevToolWindow));
			}
        }
    }
}
