/*
 * Base for developer tool view models, with defaults of a 450 by 450 initial size, modal display
 * and no maximize, each of which can be overridden.
 */
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.DevTools;

public abstract class DevToolViewModelBase : ViewModelBase
{
	public DialogSize InitialSize { get; }

	protected DevToolViewModelBase(DialogSize? initialSize = null)
	{
		InitialSize = initialSize ?? new(450, 450);
	}

	public virtual bool ShowAsDialog => true;
	public virtual bool CanMaximize => false;
}
