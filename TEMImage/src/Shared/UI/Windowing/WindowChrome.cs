using System;
using Avalonia;
using Avalonia.Controls;

namespace TEMImage.Shared.UI.Windowing;

/// <summary>
/// Window helpers for the program's own window chrome: caption actions, and bringing a modal
/// dialog back to the front when its owner is activated.
/// </summary>
public static class WindowChrome
{
    /// <summary>When true, activating the owner of this (modal) window brings the window back to the front.</summary>
    public static readonly AttachedProperty<bool> EnableModalAttentionProperty =
        AvaloniaProperty.RegisterAttached<Window, bool>("EnableModalAttention", typeof(WindowChrome));

    public static bool GetEnableModalAttention(Window window) => window.GetValue(EnableModalAttentionProperty);

    public static void SetEnableModalAttention(Window window, bool value) => window.SetValue(EnableModalAttentionProperty, value);

    /// <summary>
    /// Taskbar behaviour of a window drawn without system decorations. Only the native window
    /// system would need styles here, and the platforms this program runs on keep the taskbar
    /// entry as it is, so the registration holds nothing to undo.
    /// </summary>
    public static IDisposable AttachNativeTaskbarStyles(Window window) => new Registration(null);

    /// <summary>
    /// Caption hit testing for a header drawn by the program. The header's own pointer handlers
    /// move the window and the caption buttons take their clicks, so no native hit-test region is set.
    /// </summary>
    public static void ConfigureCaptionHitTest(Control dragRegion, params Control?[] captionButtons)
    {
    }

    /// <summary>
    /// Brings the window to the front whenever its owner is activated, while modal attention is
    /// enabled for it.
    /// </summary>
    public static void EnsureModalAttention(Window window)
    {
        if (window.Owner is not Window owner)
        {
            return;
        }

        void OnOwnerActivated(object? sender, EventArgs e)
        {
            if (GetEnableModalAttention(window) && window.IsVisible)
            {
                window.Activate();
            }
        }

        owner.Activated += OnOwnerActivated;
        window.Closed += (_, _) => owner.Activated -= OnOwnerActivated;
    }

    public static void Close(Window window) => window.Close();

    public static void Minimize(Window window) => window.WindowState = WindowState.Minimized;

    public static void ToggleMaximize(Window window) =>
        window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    public static void ToggleFullScreen(Window window) =>
        window.WindowState = window.WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen;

    public static bool IsFullScreen(Window window) => window.WindowState == WindowState.FullScreen;

    private sealed class Registration(Action? undo) : IDisposable
    {
        public void Dispose() => undo?.Invoke();
    }
}
