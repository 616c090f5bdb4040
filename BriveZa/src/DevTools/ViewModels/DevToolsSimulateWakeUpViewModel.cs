/*
 * Dev tool that fires a simulated wake-from-sleep through the SleepHelper passed to its
 * constructor, exposed as a command.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Engine.PC;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.ViewModels.DevTools;

namespace BriveZa.DevTools.ViewModels;

[DevToolName("PC Wake Up From Sleep Simulation")]
public partial class DevToolsSimulateWakeUpViewModel : DevToolViewModelBase {
	private SleepHelper _sleepHelper;

	public DevToolsSimulateWakeUpViewModel(SleepHelper sleepHelper) {
		_sleepHelper = sleepHelper;
	}

	[RelayCommand]
	private Task InvokeWakeUp() {
		try {
			// The trigger runs synchronously; returning a Task lets the error path hand back the
			// logger's pending task.
			_sleepHelper.TriggerWakeUp();
			return Task.CompletedTask;
		} catch (Exception ex) {
			// The exception is not rethrown; the command completes once logging finishes.
			return GlobalServices.Logger.Error(ex, "InvokeWakeUp");
		}
	}
}
