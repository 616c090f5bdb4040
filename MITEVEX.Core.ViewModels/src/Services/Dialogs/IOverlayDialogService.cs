using System;
using MITEVEX.Core.ViewModels.Helpers;

namespace MITEVEX.Core.ViewModels.Services.Dialogs;

public enum OverlayScope
{
    /// <summary>
    /// Show dialog in the local instance
    /// </summary>
    Local,

    /// <summary>
    /// Show dialog in the ancestor of the local instance.
    /// </summary>
    Ancestor,

    /// <summary>
    /// The places the view models name; each falls back to the service registered without a key
    /// when none is registered under it.
    /// </summary>
    Default,
    View,
    ViewModel,
    Tab,
    Window,
    MainWindow,
    Desktop,
    Modal,
    Order,
    BuyAndSell
}

/// <summary>
/// Overlay dialogs. The three dismiss flags choose which user actions close an open overlay.
/// </summary>
public interface IOverlayDialogService
{
    bool DismissDialogOnOutsideClick { get; set; }
    bool DismissDialogOnEscape { get; set; }
    bool DismissDialogOnWindowDeactivated { get; set; }

    IDisposable Show(object content);

    void Close();
}
