/*
 * Plain data holder for one recent-workspace menu entry: its header text, the command it runs and
 * that command's parameter.
 */
using System.Windows.Input;

namespace TEMImage.Features.Workspace.Presentation.ViewModels;

public class RecentWorkspaceMenuItem
{
	public string? Header { get; set; }

	public ICommand? Command { get; set; }

	public object? CommandParameter { get; set; }
}
