/*
 * Holds the observable user text and title for a send-logs dialog, both set through the
 * constructor.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.Dialogs;

public partial class SendLogsDialogViewModel : ViewModelBase
{
	[ObservableProperty]
	public partial string UserText { get; set; }

	[ObservableProperty]
	public partial string Title { get; set; }

	public SendLogsDialogViewModel(string userText, string title)
	{
		UserText = userText;
		Title = title;
	}
}
