/*
 * Holds the outcome of an authentication step for display: whether it succeeded, a message and,
 * optionally, a command with its label. The constructors chain, so each one sets more fields.
 */
using System.Windows.Input;

namespace MITEVEX.ViewModels.ViewModels.Authentication;

public class OperationFeedback
{
	public bool IsSuccessful { get; init; }
	public string Message { get; init; }
	public ICommand ActionCommand { get; init; }
	public string ActionText { get; init; }

	public OperationFeedback()
	{
	}

	public OperationFeedback(bool isSuccessful, string message) : this()
	{
		IsSuccessful = isSuccessful;
		Message = message;
	}

	public OperationFeedback(bool isSuccessful, string message, ICommand actionCommand, string actionText) : this(isSuccessful, message)
	{
		ActionCommand = actionCommand;
		ActionText = actionText;
	}
}
