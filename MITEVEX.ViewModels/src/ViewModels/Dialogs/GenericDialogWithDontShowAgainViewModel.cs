/*
 * Extends the generic confirm/cancel dialog with a don't-show-again option whose label and checked
 * state are observable. Calling the parameterless constructor is a compile error, and it is marked
 * for tests only. The three-argument constructor uses "Confirm" and "Cancel" as the button texts.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;

namespace MITEVEX.ViewModels.ViewModels.Dialogs;

public partial class GenericDialogWithDontShowAgainViewModel : GenericDialogViewModel
{
	/// <summary>
	/// USE FOR TESTING PURPOSES ONLY!
	/// </summary>
	[Obsolete("This is intended for testing purposes only", true)]
	public GenericDialogWithDontShowAgainViewModel() : base()
	{
		DontShowAgainMessage = "Don't show again";
	}

	[Obsolete("This is not intended for public use. Use DialogExtensions instead.")]
	public GenericDialogWithDontShowAgainViewModel(string title, object content, string dontShowAgainMessage) : this(title, content, dontShowAgainMessage, "Confirm", "Cancel")
	{
		DontShowAgainMessage = dontShowAgainMessage ?? "Don't Show Again";
	}

	[Obsolete("This is not intended for public use. Use DialogExtensions instead.")]
	public GenericDialogWithDontShowAgainViewModel(string title, object content, string dontShowAgainMessage, string yesText, string cancelText) : base(title, yesText, null, cancelText, content)
	{
		// A null label falls back to "Don't Show Again", and DontShowAgain starts as false.
		DontShowAgainMessage = dontShowAgainMessage ?? "Don't Show Again";
	}

	[ObservableProperty]
	public partial string DontShowAgainMessage { get; set; }

	[ObservableProperty]
	public partial bool DontShowAgain { get; set; }
}
