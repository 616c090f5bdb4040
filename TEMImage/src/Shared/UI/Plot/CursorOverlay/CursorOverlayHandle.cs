/*
 * Lets a caller drive one cursor line or one selection box that a CursorOverlayHost tracks for a
 * window. Each handle wraps one registration and sends every call to that registration's current
 * Host, so after Reattach moves the registration to another window, later calls reach the new
 * host. Dispose clears the field before asking the host to release the registration, so a second
 * Dispose does nothing. After Dispose, every member except IsOverlayAvailable and IsDisposed
 * throws ObjectDisposedException.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace TEMImage.Shared.UI.Plot.CursorOverlay;

public sealed class CursorOverlayHandle : IDisposable
{
    private CursorOverlayHost.CursorRegistration? _registration;

    internal CursorOverlayHandle(CursorOverlayHost.CursorRegistration registration)
    {
        _registration = registration;
    }

    /// <summary>
    /// Reads the host through the registration, so after a successful Reattach this returns the new
    /// window.
    /// </summary>
    public Window Owner => GetRegistration().Host.Owner;
    /// <summary>
    /// Unlike the other members, this does not throw after Dispose; it returns false.
    /// </summary>
    public bool IsOverlayAvailable => _registration?.Host.IsOverlayAvailable == true;
    public bool IsDisposed => _registration is null;

    public bool SetCursor(Rect ownerPlotArea, double ownerX)
    {
        var registration = GetRegistration();
        // Returns false when the area or X is rejected or no overlay visual can be made; the
        // position is still stored when only the overlay is missing.
        return registration.Host.SetCursor(registration, ownerPlotArea, ownerX);
    }

    public bool SetCursor(Control coordinateSource, Rect localPlotArea, double localX)
    {
        var registration = GetRegistration();
        return registration.Host.SetCursor(registration, coordinateSource, localPlotArea, localX);
    }

    public void Hide()
        => CursorOverlayHost.Hide(GetRegistration());

    /// <summary>
    /// Moves the registration to another window's host, or retries the overlay if the window is the
    /// same one.
    /// </summary>
    public bool Reattach(Window newOwner)
        => CursorOverlayHost.Reattach(GetRegistration(), newOwner);

    public void Dispose()
    {
        var registration = _registration;
        if (registration is null)
            return;
        // Clearing the field first makes a repeated Dispose return early instead of releasing
        // twice.
        _registration = null;
        registration.Host.Release(registration);
    }

    private CursorOverlayHost.CursorRegistration GetRegistration()
        => _registration ?? throw new ObjectDisposedException(nameof(CursorOverlayHandle));
}

/// <summary>
/// Handle for a visual-only selection box registered through
/// <see cref="CursorOverlayHost.RegisterSelectionBox"/>.
/// </summary>
public sealed class SelectionOverlayHandle : IDisposable
{
    private CursorOverlayHost.SelectionRegistration? _registration;

    internal SelectionOverlayHandle(CursorOverlayHost.SelectionRegistration registration)
    {
        _registration = registration;
    }

    public Window Owner => GetRegistration().Host.Owner;
    public bool IsOverlayAvailable => _registration?.Host.IsOverlayAvailable == true;
    public bool IsDisposed => _registration is null;

    public bool SetBox(Rect ownerBounds)
    {
        var registration = GetRegistration();
        // Bounds are in owner coordinates; a zero-size box is accepted but kept hidden by the
        // host.
        return registration.Host.SetSelectionBox(registration, ownerBounds);
    }

    public bool SetBox(Control coordinateSource, Rect localBounds)
    {
        var registration = GetRegistration();
        return registration.Host.SetSelectionBox(registration, coordinateSource, localBounds);
    }

    public void Hide()
        => CursorOverlayHost.Hide(GetRegistration());

    public bool Reattach(Window newOwner)
        => CursorOverlayHost.Reattach(GetRegistration(), newOwner);

    public void Dispose()
    {
        var registration = _registration;
        if (registration is null)
            return;
        _registration = null;
        registration.Host.Release(registration);
    }

    private CursorOverlayHost.SelectionRegistration GetRegistration()
        => _registration ?? throw new ObjectDisposedException(nameof(SelectionOverlayHandle));
}
