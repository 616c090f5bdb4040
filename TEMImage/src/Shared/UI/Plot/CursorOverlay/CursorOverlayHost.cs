/*
 * Keeps one host per window and draws that window's cursor lines and selection boxes on an overlay
 * window. Each registration keeps its own logical state (visible flag, plot area, X or bounds),
 * whether or not an overlay exists; visuals are attached only while an overlay is open. The
 * overlay is built on first registration, when the owner opens, or when a set call finds no
 * visual. If showing it fails, building is latched off until the last registration is released.
 * Handles call the internal Set, Hide, Reattach and Release methods, which translate control-local
 * coordinates into owner space and normalise the rectangle.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace TEMImage.Shared.UI.Plot.CursorOverlay;

public sealed class CursorOverlayHost
{
    /// <summary>
    /// Keyed weakly by window, so the table alone does not keep a window alive; OnOwnerClosed also
    /// removes the entry.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, CursorOverlayHost> Hosts = new();
    private readonly Window _owner;
    private readonly List<CursorRegistration> _registrations = new();
    private readonly List<SelectionRegistration> _selectionRegistrations = new();

    private CursorOverlayWindow? _overlay;
    /// <summary>
    /// Once set, the register methods throw and TryEnableOverlay returns false.
    /// </summary>
    private bool _ownerClosed;
    /// <summary>
    /// Set when TryShowOverlay fails; cleared only when the last registration leaves through
    /// Release or ReleaseForTransfer.
    /// </summary>
    private bool _overlayUnsupported;

    private CursorOverlayHost(Window owner)
    {
        _owner = owner;
        // Opened lets registrations made while the window was hidden get an overlay once it first
        // shows.
        _owner.Opened += OnOwnerOpened;
        _owner.Closed += OnOwnerClosed;
    }

    public static CursorOverlayHost For(Window owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // Returns the existing host for this window or creates one on first use.
        return Hosts.GetValue(owner, static window => new CursorOverlayHost(window));
    }

    public Window Owner => _owner;
    public bool IsOverlayAvailable => _overlay?.IsUsable == true;
    public int RegisteredCursorCount => _registrations.Count;
    public int RegisteredSelectionCount => _selectionRegistrations.Count;

    public CursorOverlayHandle RegisterCursor(object brushResourceKey, double thickness)
    {
        ObjectDisposedException.ThrowIf(_ownerClosed, this);
        ArgumentNullException.ThrowIfNull(brushResourceKey);
        // NaN, infinities, zero and negative values all throw; for example, a thickness of 0 is
        // refused.
        if (!double.IsFinite(thickness) || thickness <= 0)
            throw new ArgumentOutOfRangeException(nameof(thickness), thickness, "Cursor thickness must be finite and greater than zero.");

        var registration = new CursorRegistration(brushResourceKey, thickness, this);
        _registrations.Add(registration);
        // With an overlay already open, only this visual is added; otherwise building the overlay
        // adds visuals for every registration, including this one.
        if (_overlay is not null)
            registration.Visual = _overlay.AddCursor(brushResourceKey, thickness);
        else
            TryEnableOverlay();

        return new CursorOverlayHandle(registration);
    }

    /// <summary>
    /// Registers a visual-only selection shape (fill + stroke) that is placed
    /// in owner coordinates on the overlay, the same way overlay cursors are.
    /// The arguments are resource keys for the fill, stroke, border thickness
    /// and corner radius of the box.
    /// </summary>
    public SelectionOverlayHandle RegisterSelectionBox(
        object fillResourceKey, object strokeResourceKey, object borderThicknessResourceKey, object cornerRadiusResourceKey)
    {
        ObjectDisposedException.ThrowIf(_ownerClosed, this);
        ArgumentNullException.ThrowIfNull(fillResourceKey);
        ArgumentNullException.ThrowIfNull(strokeResourceKey);
        ArgumentNullException.ThrowIfNull(borderThicknessResourceKey);
        ArgumentNullException.ThrowIfNull(cornerRadiusResourceKey);

        var registration = new SelectionRegistration(fillResourceKey, strokeResourceKey, borderThicknessResourceKey, cornerRadiusResourceKey, this);
        _selectionRegistrations.Add(registration);
        if (_overlay is not null)
            registration.Visual = AddSelectionVisual(_overlay, registration);
        else
            TryEnableOverlay();

        return new SelectionOverlayHandle(registration);
    }

    /// <summary>
    /// Returns false when the owner is closed, nothing is registered, showing has failed before, or
    /// the owner is hidden or minimized. An existing overlay is not rebuilt; its IsUsable result is
    /// returned.
    /// </summary>
    public bool TryEnableOverlay()
    {
        if (_ownerClosed || !HasRegistrations || _overlayUnsupported)
            return false;
        if (_overlay is not null)
            return _overlay.IsUsable;
        if (!_owner.IsVisible || _owner.WindowState == WindowState.Minimized)
            return false;

        var overlay = new CursorOverlayWindow(_owner);
        // Visuals are added and stored state is applied before the overlay is shown, so it first
        // appears with the current positions and visibility.
        foreach (var registration in _registrations) {
            registration.Visual = overlay.AddCursor(registration.BrushResourceKey, registration.Thickness);
            ApplyState(registration);
        }

        foreach (var registration in _selectionRegistrations) {
            registration.Visual = AddSelectionVisual(overlay, registration);
            ApplyState(registration);
        }

        // On failure, every Visual is cleared so no registration points into the disposed overlay,
        // and the latch stops further attempts.
        if (!overlay.TryShowOverlay()) {
            foreach (var registration in _registrations)
                registration.Visual = null;
            foreach (var registration in _selectionRegistrations)
                registration.Visual = null;
            overlay.Dispose();
            _overlayUnsupported = true;
            return false;
        }

        _overlay = overlay;
        return true;
    }

    /// <summary>
    /// Does nothing when no overlay exists.
    /// </summary>
    public void RefreshBounds()
        => _overlay?.SyncBounds();

    /// <summary>
    /// Hides every registered cursor and selection box and clears their
    /// logical visible state. The last plot area, X and box bounds are kept.
    /// </summary>
    public void HideAllVisuals()
    {
        foreach (var registration in _registrations) {
            registration.IsVisible = false;
            registration.Visual?.Hide();
        }
        foreach (var registration in _selectionRegistrations) {
            registration.IsVisible = false;
            registration.Visual?.Hide();
        }
    }

    private static bool IsFinite(Rect rect)
        => double.IsFinite(rect.X) && double.IsFinite(rect.Y)
            && double.IsFinite(rect.Width) && double.IsFinite(rect.Height);

    internal bool SetCursor(CursorRegistration registration, Rect ownerPlotArea, double ownerX)
    {
        // A cursor needs a height above zero but allows zero width; for example, Rect(10,20,0,50)
        // is accepted and Rect(10,20,40,0) hides the cursor.
        if (!IsFinite(ownerPlotArea) || ownerPlotArea.Width < 0 || ownerPlotArea.Height <= 0 || !double.IsFinite(ownerX)) {
            Hide(registration);
            return false;
        }

        // State is stored before any overlay check, so an overlay built later applies it through
        // ApplyState even if this call returns false.
        registration.IsVisible = true;
        registration.PlotArea = ownerPlotArea;
        registration.X = ownerX;
        // An overlay that is no longer usable is disposed and its visuals cleared, so the next
        // line can try to build a new one.
        if (_overlay is not null && !_overlay.IsUsable)
            CloseOverlay();
        if (registration.Visual is null && !TryEnableOverlay())
            return false;
        registration.Visual?.SetCursor(ownerPlotArea, ownerX);
        return registration.Visual is not null;
    }

    internal bool SetCursor(CursorRegistration registration, Control coordinateSource, Rect localPlotArea, double localX)
    {
        ArgumentNullException.ThrowIfNull(coordinateSource);
        // The control must belong to this owner's visual tree; in any other window its coordinates
        // would be wrong, so the cursor is hidden.
        if (coordinateSource.GetVisualRoot() != _owner) {
            Hide(registration);
            return false;
        }

        var topLeft = coordinateSource.TranslatePoint(localPlotArea.TopLeft, _owner);
        var bottomRight = coordinateSource.TranslatePoint(localPlotArea.BottomRight, _owner);
        // Only the X of this translated point is used; Top just gives it a valid point inside the
        // plot.
        var cursor = coordinateSource.TranslatePoint(new Point(localX, localPlotArea.Top), _owner);
        if (topLeft is null || bottomRight is null || cursor is null) {
            Hide(registration);
            return false;
        }

        // Min and max normalise the corners, so a mirrored transform still yields a non-negative
        // width and height.
        var x = Math.Min(topLeft.Value.X, bottomRight.Value.X);
        var y = Math.Min(topLeft.Value.Y, bottomRight.Value.Y);
        var width = Math.Max(topLeft.Value.X, bottomRight.Value.X) - x;
        var height = Math.Max(topLeft.Value.Y, bottomRight.Value.Y) - y;
        // The X is snapped down to a whole pixel, then shifted right by half the thickness; for
        // example, 123.7 with thickness 2 gives 123 + 1 = 124.
        var ownerX = Math.Floor(cursor.Value.X) + registration.Thickness / 2;
        return SetCursor(registration, new Rect(x, y, width, height), ownerX);
    }

    /// <summary>
    /// Clears the visible flag only; PlotArea and X are kept for a later ApplyState.
    /// </summary>
    internal static void Hide(CursorRegistration registration)
    {
        registration.IsVisible = false;
        registration.Visual?.Hide();
    }

    /// <summary>
    /// Pushes the stored state onto the visual; it does nothing while no overlay visual exists.
    /// </summary>
    private static void ApplyState(CursorRegistration registration)
    {
        if (registration.IsVisible)
            registration.Visual?.SetCursor(registration.PlotArea, registration.X);
        else
            registration.Visual?.Hide();
    }

    /// <summary>
    /// Unlike cursors, zero width and height are allowed here; only negative or non-finite bounds
    /// refuse the box.
    /// </summary>
    internal bool SetSelectionBox(SelectionRegistration registration, Rect ownerBounds)
    {
        if (!IsFinite(ownerBounds) || ownerBounds.Width < 0 || ownerBounds.Height < 0) {
            Hide(registration);
            return false;
        }

        // Boxes smaller than one pixel in either direction are stored but
        // not shown.
        registration.IsVisible = ownerBounds.Width >= 1 && ownerBounds.Height >= 1;
        registration.Bounds = ownerBounds;
        if (_overlay is not null && !_overlay.IsUsable)
            CloseOverlay();
        if (registration.Visual is null && !TryEnableOverlay())
            return false;
        // ApplyState, not SetBox, is used so that a sub-pixel box is hidden rather than drawn.
        ApplyState(registration);
        return registration.Visual is not null;
    }

    internal bool SetSelectionBox(SelectionRegistration registration, Control coordinateSource, Rect localBounds)
    {
        ArgumentNullException.ThrowIfNull(coordinateSource);
        if (coordinateSource.GetVisualRoot() != _owner) {
            Hide(registration);
            return false;
        }

        var topLeft = coordinateSource.TranslatePoint(localBounds.TopLeft, _owner);
        var bottomRight = coordinateSource.TranslatePoint(localBounds.BottomRight, _owner);
        if (topLeft is null || bottomRight is null) {
            Hide(registration);
            return false;
        }

        var x = Math.Min(topLeft.Value.X, bottomRight.Value.X);
        var y = Math.Min(topLeft.Value.Y, bottomRight.Value.Y);
        var width = Math.Max(topLeft.Value.X, bottomRight.Value.X) - x;
        var height = Math.Max(topLeft.Value.Y, bottomRight.Value.Y) - y;
        return SetSelectionBox(registration, new Rect(x, y, width, height));
    }

    internal static void Hide(SelectionRegistration registration)
    {
        registration.IsVisible = false;
        registration.Visual?.Hide();
    }

    private static void ApplyState(SelectionRegistration registration)
    {
        if (registration.IsVisible)
            registration.Visual?.SetBox(registration.Bounds);
        else
            registration.Visual?.Hide();
    }

    /// <summary>
    /// A registration that was already released or moved to another host is not in this list, so
    /// Remove fails and the call returns. When the last registration leaves, the overlay closes and
    /// the failure latch resets, so a later registration can try again.
    /// </summary>
    internal void Release(CursorRegistration registration)
    {
        if (!_registrations.Remove(registration))
            return;
        if (registration.Visual is not null) {
            _overlay?.RemoveCursor(registration.Visual);
            registration.Visual = null;
        }
        if (!HasRegistrations) {
            CloseOverlay();
            _overlayUnsupported = false;
        }
    }

    internal void Release(SelectionRegistration registration)
    {
        if (!_selectionRegistrations.Remove(registration))
            return;
        if (registration.Visual is not null) {
            _overlay?.RemoveSelectionBox(registration.Visual);
            registration.Visual = null;
        }
        if (!HasRegistrations) {
            CloseOverlay();
            _overlayUnsupported = false;
        }
    }

    /// <summary>
    /// For the same window, this only retries the overlay. Otherwise the registration leaves the
    /// old host, which may close that host's overlay, and joins the new host's list. Its visible
    /// flag is reset, so the caller must set the position again. It returns true when the new host
    /// already has an overlay, otherwise the result of building one.
    /// </summary>
    internal static bool Reattach(CursorRegistration registration, Window newOwner)
    {
        ArgumentNullException.ThrowIfNull(newOwner);
        var oldHost = registration.Host;
        if (oldHost._owner == newOwner)
            return oldHost.TryEnableOverlay();

        var newHost = For(newOwner);
        // This check runs before detaching from the old host, so a closed target window throws and
        // leaves the registration where it was.
        ObjectDisposedException.ThrowIf(newHost._ownerClosed, newHost);

        oldHost.ReleaseForTransfer(registration);
        registration.Host = newHost;
        registration.IsVisible = false;
        newHost._registrations.Add(registration);
        if (newHost._overlay is not null)
            registration.Visual = newHost._overlay.AddCursor(registration.BrushResourceKey, registration.Thickness);
        else
            return newHost.TryEnableOverlay();
        return true;
    }

    internal static bool Reattach(SelectionRegistration registration, Window newOwner)
    {
        ArgumentNullException.ThrowIfNull(newOwner);
        var oldHost = registration.Host;
        if (oldHost._owner == newOwner)
            return oldHost.TryEnableOverlay();

        var newHost = For(newOwner);
        ObjectDisposedException.ThrowIf(newHost._ownerClosed, newHost);

        oldHost.ReleaseForTransfer(registration);
        registration.Host = newHost;
        registration.IsVisible = false;
        newHost._selectionRegistrations.Add(registration);
        if (newHost._overlay is not null)
            registration.Visual = AddSelectionVisual(newHost._overlay, registration);
        else
            return newHost.TryEnableOverlay();
        return true;
    }

    /// <summary>
    /// Unlike Release, this continues even if the registration was not in the list, because the
    /// caller re-homes it right after.
    /// </summary>
    private void ReleaseForTransfer(CursorRegistration registration)
    {
        _registrations.Remove(registration);
        if (registration.Visual is not null) {
            _overlay?.RemoveCursor(registration.Visual);
            registration.Visual = null;
        }
        if (!HasRegistrations) {
            CloseOverlay();
            _overlayUnsupported = false;
        }
    }

    private void ReleaseForTransfer(SelectionRegistration registration)
    {
        _selectionRegistrations.Remove(registration);
        if (registration.Visual is not null) {
            _overlay?.RemoveSelectionBox(registration.Visual);
            registration.Visual = null;
        }
        if (!HasRegistrations) {
            CloseOverlay();
            _overlayUnsupported = false;
        }
    }

    /// <summary>
    /// The field and every Visual are cleared before Dispose, so nothing refers to the closed
    /// overlay; the failure latch is left unchanged.
    /// </summary>
    private void CloseOverlay()
    {
        if (_overlay is not { } overlay)
            return;
        _overlay = null;
        foreach (var registration in _registrations)
            registration.Visual = null;
        foreach (var registration in _selectionRegistrations)
            registration.Visual = null;
        overlay.Dispose();
    }

    private void OnOwnerOpened(object? sender, EventArgs e)
        => TryEnableOverlay();

    /// <summary>
    /// Unsubscribes both events and drops the table entry, so a later For on this window creates a
    /// new host. Registrations stay in the lists, and their handles still point at this host.
    /// </summary>
    private void OnOwnerClosed(object? sender, EventArgs e)
    {
        _ownerClosed = true;
        _owner.Opened -= OnOwnerOpened;
        _owner.Closed -= OnOwnerClosed;
        Hosts.Remove(_owner);
        CloseOverlay();
    }

    private bool HasRegistrations
        => _registrations.Count != 0 || _selectionRegistrations.Count != 0;

    private static CursorOverlayWindow.SelectionVisual AddSelectionVisual(CursorOverlayWindow overlay, SelectionRegistration registration)
        => overlay.AddSelectionBox(registration.FillResourceKey, registration.StrokeResourceKey, registration.BorderThicknessResourceKey, registration.CornerRadiusResourceKey);

    /// <summary>
    /// State shared by a handle and its host; Host changes on Reattach, and Visual is null whenever
    /// the owning host has no overlay.
    /// </summary>
    internal sealed class CursorRegistration
    {
        public CursorRegistration(object brushResourceKey, double thickness, CursorOverlayHost host)
        {
            BrushResourceKey = brushResourceKey;
            Thickness = thickness;
            Host = host;
        }

        public object BrushResourceKey { get; }
        public double Thickness { get; }
        public CursorOverlayHost Host { get; set; }
        public CursorOverlayWindow.CursorVisual? Visual { get; set; }
        public bool IsVisible { get; set; }
        public Rect PlotArea { get; set; }
        public double X { get; set; }
    }

    /// <summary>
    /// Selection counterpart of CursorRegistration: four resource keys instead of brush and
    /// thickness, and Bounds instead of PlotArea and X.
    /// </summary>
    internal sealed class SelectionRegistration
    {
        public SelectionRegistration(object fillResourceKey, object strokeResourceKey, object borderThicknessResourceKey, object cornerRadiusResourceKey, CursorOverlayHost host)
        {
            FillResourceKey = fillResourceKey;
            StrokeResourceKey = strokeResourceKey;
            BorderThicknessResourceKey = borderThicknessResourceKey;
            CornerRadiusResourceKey = cornerRadiusResourceKey;
            Host = host;
        }

        public object FillResourceKey { get; }
        public object StrokeResourceKey { get; }
        public object BorderThicknessResourceKey { get; }
        public object CornerRadiusResourceKey { get; }
        public CursorOverlayHost Host { get; set; }
        public CursorOverlayWindow.SelectionVisual? Visual { get; set; }
        public bool IsVisible { get; set; }
        public Rect Bounds { get; set; }
    }
}
