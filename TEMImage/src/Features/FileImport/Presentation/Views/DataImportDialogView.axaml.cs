/*
 * Ties an import dialog window to its view model. The window subscribes to the view model's close,
 * minimize and property-change events. It disables its owner window while the view model is not
 * importing, and restores the owner once importing starts or the window closes. A close attempt
 * during an import only hides the window. Closing restores the owner, drops the subscriptions and
 * disposes the taskbar style registration.
 */
using System.ComponentModel;
using Avalonia.Controls;
using TEMImage.Features.FileImport.Presentation.ViewModels;
using TEMImage.Shared.UI.Windowing;

namespace TEMImage.Features.FileImport.Presentation.Views;

public partial class DataImportDialogView : Window
{
	private readonly IDisposable _nativeWindowStylesRegistration;
	private DataImportDialogViewModel? _hookedViewModel;
	private Window? _blockedOwner;
	private bool _blockedOwnerOriginalIsEnabled;

	public DataImportDialogView(DataImportDialogViewModel dataImportDialogViewModel)
	{
		_nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);
		InitializeComponent();
		DataContext = dataImportDialogViewModel;
		// Setting DataContext also raises OnDataContextChanged, so hooking runs twice;
		// HookCloseRequest unhooks first, which leaves a single set of subscriptions.
		HookCloseRequest();
	}

	protected override void OnDataContextChanged(EventArgs e)
	{
		base.OnDataContextChanged(e);
		HookCloseRequest();
	}

	protected override void OnOpened(EventArgs e)
	{
		base.OnOpened(e);
		if (DataContext is DataImportDialogViewModel vm)
		{
			vm.NotifyReady(this);
			UpdateOwnerInputBlock(vm);
		}
	}

	protected override void OnClosing(WindowClosingEventArgs e)
	{
		// While importing, hide the window instead of actually closing it.
		if (DataContext is DataImportDialogViewModel vm && vm.IsImporting)
		{
			e.Cancel = true;
			Hide();
			return;
		}
		base.OnClosing(e);
	}

	protected override void OnClosed(EventArgs e)
	{
		// Restores the owner before unhooking, so an owner this dialog disabled is re-enabled
		// whenever the dialog closes.
		ReleaseOwnerInputBlock();
		UnhookViewModel();
		_nativeWindowStylesRegistration.Dispose();
		base.OnClosed(e);
	}

	private void HookCloseRequest()
	{
		UnhookViewModel();

		if (DataContext is DataImportDialogViewModel vm)
		{
			_hookedViewModel = vm;
			vm.RequestClose -= OnVmRequestClose;
			vm.RequestClose += OnVmRequestClose;
			vm.RequestMinimize -= OnVmRequestMinimize;
			vm.RequestMinimize += OnVmRequestMinimize;
			vm.PropertyChanged += OnVmPropertyChanged;
		}
	}

	private void OnVmRequestClose()
	{
		WindowChrome.Close(this);
	}

	private void OnVmRequestMinimize()
	{
		Hide();
	}

	private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(DataImportDialogViewModel.IsImporting) && sender is DataImportDialogViewModel vm)
		{
			UpdateOwnerInputBlock(vm);
		}
	}

	private void UpdateOwnerInputBlock(DataImportDialogViewModel vm)
	{
		if (vm.IsImporting)
		{
			ReleaseOwnerInputBlock();
			return;
		}

		BlockOwnerInput();
	}

	private void BlockOwnerInput()
	{
		// A second call returns early so the saved IsEnabled keeps the owner's own value rather
		// than the false this method set.
		if (_blockedOwner != null)
		{
			return;
		}

		if (Owner is not Window owner || ReferenceEquals(owner, this))
		{
			return;
		}

		_blockedOwner = owner;
		_blockedOwnerOriginalIsEnabled = owner.IsEnabled;
		owner.IsEnabled = false;
	}

	private void ReleaseOwnerInputBlock()
	{
		if (_blockedOwner == null)
		{
			return;
		}

		// Restores the saved value rather than true, so an owner that was already disabled before
		// blocking stays disabled.
		_blockedOwner.IsEnabled = _blockedOwnerOriginalIsEnabled;
		_blockedOwner = null;
	}

	private void UnhookViewModel()
	{
		if (_hookedViewModel == null)
		{
			return;
		}

		_hookedViewModel.RequestClose -= OnVmRequestClose;
		_hookedViewModel.RequestMinimize -= OnVmRequestMinimize;
		_hookedViewModel.PropertyChanged -= OnVmPropertyChanged;
		_hookedViewModel = null;
	}
}
