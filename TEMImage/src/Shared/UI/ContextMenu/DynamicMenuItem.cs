using System.Windows.Input;

namespace TEMImage.Shared.UI.ContextMenu;

/// <summary>
/// One menu entry bound to an <see cref="ICommand"/>, for menus whose contents depend on
/// per-instance state rather than on a registered key/factory pairing.
/// </summary>
public sealed class DynamicMenuItem
{
    /// <param name="header">Display header.</param>
    /// <param name="command">The command to invoke on click.</param>
    /// <param name="commandParameter">Optional parameter routed through <see cref="ICommand.CanExecute(object?)"/>
    /// and <see cref="ICommand.Execute(object?)"/>. Null is fine for parameterless commands.</param>
    public DynamicMenuItem(string header, ICommand command, object? commandParameter = null)
    {
        // Stored as given with no null checks, so a null header or command passes through to
        // whatever binds these properties.
        Header = header;
        Command = command;
        CommandParameter = commandParameter;
    }

    /// <summary>
    /// All three properties are get-only, so an entry is fixed once built; a changed header or
    /// parameter means a new instance.
    /// </summary>
    public string Header { get; }
    public ICommand Command { get; }
    public object? CommandParameter { get; }
}
