/*
 * Pairs a shell shortcut with the command it triggers and the argument handed to that command.
 */
using System.Windows.Input;

namespace MITEVEX.ViewModels.ViewModels;

public class KeyBindingInfo
{
    public required ShellShortcut Shortcut { get; init; }
    public required ICommand Command { get; init; }
    public object? CommandParameter { get; init; }
}
