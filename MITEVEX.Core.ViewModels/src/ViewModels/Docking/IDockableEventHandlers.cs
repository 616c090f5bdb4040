using System.ComponentModel;

namespace MITEVEX.Core.ViewModels.ViewModels.Docking;

/// <summary>
/// Defines types which handle dockable events.
/// </summary>
internal interface IDockableEventHandlers
{
    /// <summary>
    /// Called when dock was focused.
    /// </summary>
    void OnFocused();

    /// <summary>
    /// Called when dock has lost focus.
    /// </summary>
    void OnLostFocus();

    /// <summary>
    /// Called when dock was opened.
    /// </summary>
    void OnOpened();

    /// <summary>
    /// Called when dock was initialized.
    /// </summary>
    void OnInitialized();

    /// <summary>
    /// Called when dock is closing.
    /// </summary>
    /// <param name="args">The cancellation event args.</param>
    void OnClosing(CancelEventArgs args);

    /// <summary>
    /// Called when dock was closed.
    /// </summary>
    void OnClosed();

    /// <summary>
    /// Called when dock was selected.
    /// </summary>
    void OnSelected();

    /// <summary>
    /// Called when dock was deselected.
    /// </summary>
    void OnDeselected();
}
