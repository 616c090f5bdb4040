using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.Dialogs
{
	/// <summary>
	/// ViewModel for the Sleep Settings dialog
	/// </summary>
	public class SleepSettingsDialogViewModel : ViewModelBase
	{
		/// <summary>
		/// Holds no state or commands of its own.
		/// </summary>
		public SleepSettingsDialogViewModel()
		{
		}
	}

	/// <summary>
	/// ViewModel for the Final Confirmation dialog
	/// </summary>
	public class SleepSettingsFinalConfirmationDialogViewModel : ViewModelBase
	{
		/// <summary>
		/// Holds no state or commands of its own, like the settings dialog above.
		/// </summary>
		public SleepSettingsFinalConfirmationDialogViewModel()
		{
		}
	}
}
