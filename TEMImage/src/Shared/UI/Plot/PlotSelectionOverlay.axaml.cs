/*
 * Draws a rectangular selection box and a vertical cursor line over a plot while letting pointer
 * input pass through to the plot. DrawBox stores the requested rectangle and a request flag, then
 * renders it through a window-level handle obtained from CursorOverlayHost; if that handle does
 * not accept the box, it uses a Border named SelectionBorder from the XAML instead. While
 * attached, the control listens to property changes on itself and every visual ancestor, so a
 * change in visibility or bounds redraws the stored box. Detaching unsubscribes, hides the box,
 * drops the request and disposes the handle. The cursor line can be set directly with
 * DrawVerticalLine and ClearVerticalLine, or through four styled properties whose changes all lead
 * to UpdateCursorLineFromProperties.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using TEMImage.Shared.UI.Plot.CursorOverlay;

namespace TEMImage.Shared.UI.Plot
{
    public partial class PlotSelectionOverlay : UserControl
    {
        /// <summary>
        /// Theme resource keys handed to RegisterSelectionBox when the window-level selection
        /// handle is first created.
        /// </summary>
        private const string SelectionFillResourceKey = "Plot.Selection.Fill";
        private const string SelectionStrokeResourceKey = "Plot.Selection.Stroke";
        private const string SelectionBorderThicknessResourceKey = "Plot.Selection.BorderThickness";
        private const string SelectionCornerRadiusResourceKey = "Plot.Selection.CornerRadius";

        /// <summary>
        /// Named XAML parts, looked up on first use and cached; they stay null if the part is
        /// absent, and callers then skip drawing.
        /// </summary>
        private Border? _selectionBorder;
        private Line? _cursorLine;
        /// <summary>
        /// Created on the first render inside a Window, and disposed and set to null on detach.
        /// </summary>
        private SelectionOverlayHandle? _selectionHandle;
        /// <summary>
        /// Visuals whose PropertyChanged this control subscribed to, kept so that detach
        /// unsubscribes exactly those.
        /// </summary>
        private readonly List<Visual> _selectionLayoutChain = new();
        /// <summary>
        /// Last requested box; the flag stays set until Clear, a non-finite DrawBox or detach, so
        /// the box can be redrawn after layout changes or attachment.
        /// </summary>
        private bool _isSelectionRequested;
        private Rect _selectionRect;

        /// <summary>
        /// The NaN defaults keep the line hidden until all three coordinates are finite and
        /// CursorLineVisible is true.
        /// </summary>
        public static readonly StyledProperty<double> CursorLineXProperty =
            AvaloniaProperty.Register<PlotSelectionOverlay, double>(nameof(CursorLineX), double.NaN);

        public static readonly StyledProperty<double> CursorLineY1Property =
            AvaloniaProperty.Register<PlotSelectionOverlay, double>(nameof(CursorLineY1), double.NaN);

        public static readonly StyledProperty<double> CursorLineY2Property =
            AvaloniaProperty.Register<PlotSelectionOverlay, double>(nameof(CursorLineY2), double.NaN);

        public static readonly StyledProperty<bool> CursorLineVisibleProperty =
            AvaloniaProperty.Register<PlotSelectionOverlay, bool>(nameof(CursorLineVisible), false);

        /// <summary>
        /// A change to any of the four properties re-evaluates all four, so the line appears only
        /// once the last missing coordinate becomes finite.
        /// </summary>
        static PlotSelectionOverlay()
        {
            CursorLineXProperty.Changed.AddClassHandler<PlotSelectionOverlay>((overlay, _) => overlay.UpdateCursorLineFromProperties());
            CursorLineY1Property.Changed.AddClassHandler<PlotSelectionOverlay>((overlay, _) => overlay.UpdateCursorLineFromProperties());
            CursorLineY2Property.Changed.AddClassHandler<PlotSelectionOverlay>((overlay, _) => overlay.UpdateCursorLineFromProperties());
            CursorLineVisibleProperty.Changed.AddClassHandler<PlotSelectionOverlay>((overlay, _) => overlay.UpdateCursorLineFromProperties());
        }

        public PlotSelectionOverlay()
        {
            InitializeComponent();
            // Excluded from hit testing so that pointer input reaches the plot underneath.
            IsHitTestVisible = false;
        }

        public double CursorLineX
        {
            get => GetValue(CursorLineXProperty);
            set => SetValue(CursorLineXProperty, value);
        }

        public double CursorLineY1
        {
            get => GetValue(CursorLineY1Property);
            set => SetValue(CursorLineY1Property, value);
        }

        public double CursorLineY2
        {
            get => GetValue(CursorLineY2Property);
            set => SetValue(CursorLineY2Property, value);
        }

        public bool CursorLineVisible
        {
            get => GetValue(CursorLineVisibleProperty);
            set => SetValue(CursorLineVisibleProperty, value);
        }

        public void DrawBox(Rect rect)
        {
            // Any non-finite component, such as Rect(10, 20, NaN, 5), cancels the request and
            // hides both visuals.
            if (!IsFinite(rect))
            {
                _isSelectionRequested = false;
                HideSelectionVisuals();
                return;
            }

            _isSelectionRequested = true;
            _selectionRect = rect;
            RenderSelectionBox();
        }

        private void RenderSelectionBox()
        {
            // Rendering needs a Window root because the handle is registered per window. Without
            // one, the visuals are hidden but the request is kept, so a later layout event or
            // attachment can draw it.
            if (!_isSelectionRequested || !IsEffectivelyVisible || VisualRoot is not Window owner)
            {
                HideSelectionVisuals();
                return;
            }

            EnsureSelectionHandle(owner);
            // True means the window overlay drew the box, so the fallback Border is hidden to
            // avoid drawing it twice; a null handle or a false result falls through to the Border.
            if (_selectionHandle?.SetBox(this, _selectionRect) == true)
            {
                HideFallbackBox();
                return;
            }

            var border = EnsureBorder();
            if (border == null)
            {
                return;
            }

            border.Width = _selectionRect.Width;
            border.Height = _selectionRect.Height;
            Canvas.SetLeft(border, _selectionRect.X);
            Canvas.SetTop(border, _selectionRect.Y);
            // Boxes thinner than one unit are hidden: a 0.5×40 drag stays invisible, while a 1×40
            // drag is shown.
            border.IsVisible = _selectionRect.Width >= 1 && _selectionRect.Height >= 1;
        }

        public void Clear()
        {
            _isSelectionRequested = false;
            HideSelectionVisuals();
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);

            // Subscribing to the current ancestor chain means that resizing, moving or hiding any
            // ancestor redraws the box.
            TrackSelectionLayout(this);
            foreach (var ancestor in this.GetVisualAncestors())
            {
                TrackSelectionLayout(ancestor);
            }

            // A box requested while detached is drawn now that a Window root may exist.
            if (_isSelectionRequested)
            {
                RenderSelectionBox();
            }
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            foreach (var visual in _selectionLayoutChain)
            {
                visual.PropertyChanged -= OnSelectionLayoutChanged;
            }

            _selectionLayoutChain.Clear();
            HideSelectionVisuals();
            _isSelectionRequested = false;
            // After disposal, the next attachment registers a new handle through
            // EnsureSelectionHandle.
            _selectionHandle?.Dispose();
            _selectionHandle = null;
            base.OnDetachedFromVisualTree(e);
        }

        /// <summary>
        /// Writes the line directly without touching the cursor properties, so a later property
        /// change overwrites this position.
        /// </summary>
        public void DrawVerticalLine(double x, double y1, double y2)
        {
            var line = EnsureCursorLine();
            if (line == null)
            {
                return;
            }

            if (!double.IsFinite(x) || !double.IsFinite(y1) || !double.IsFinite(y2))
            {
                line.IsVisible = false;
                return;
            }

            line.StartPoint = new Point(x, y1);
            line.EndPoint = new Point(x, y2);
            line.IsVisible = true;
        }

        public void ClearVerticalLine()
        {
            var line = EnsureCursorLine();
            if (line != null)
            {
                line.IsVisible = false;
            }
        }

        private void UpdateCursorLineFromProperties()
        {
            var line = EnsureCursorLine();
            if (line == null)
            {
                return;
            }

            if (!CursorLineVisible
                || !double.IsFinite(CursorLineX)
                || !double.IsFinite(CursorLineY1)
                || !double.IsFinite(CursorLineY2))
            {
                line.IsVisible = false;
                return;
            }

            line.StartPoint = new Point(CursorLineX, CursorLineY1);
            line.EndPoint = new Point(CursorLineX, CursorLineY2);
            line.IsVisible = true;
        }

        private bool IsFinite(Rect rect) =>
            double.IsFinite(rect.X)
            && double.IsFinite(rect.Y)
            && double.IsFinite(rect.Width)
            && double.IsFinite(rect.Height);

        private Border? EnsureBorder()
        {
            _selectionBorder ??= this.FindControl<Border>("SelectionBorder");
            return _selectionBorder;
        }

        private void EnsureSelectionHandle(Window owner)
        {
            if (_selectionHandle == null)
            {
                _selectionHandle = CursorOverlayHost.For(owner).RegisterSelectionBox(
                    SelectionFillResourceKey,
                    SelectionStrokeResourceKey,
                    SelectionBorderThicknessResourceKey,
                    SelectionCornerRadiusResourceKey);
                return;
            }

            // When the overlay now sits in a different Window, the existing handle is reattached
            // instead of being replaced.
            if (!ReferenceEquals(_selectionHandle.Owner, owner))
            {
                _selectionHandle.Reattach(owner);
            }
        }

        private void TrackSelectionLayout(Visual visual)
        {
            // Prevents a second subscription, which would render the box twice for each change.
            if (_selectionLayoutChain.Contains(visual))
            {
                return;
            }

            _selectionLayoutChain.Add(visual);
            visual.PropertyChanged += OnSelectionLayoutChanged;
        }

        private void OnSelectionLayoutChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // IsVisibleProperty and BoundsProperty are shared property objects, so the comparison
            // matches changes on any tracked ancestor. Other properties, and any change made while
            // no box is requested, are ignored.
            if (!_isSelectionRequested
                || (e.Property != IsVisibleProperty && e.Property != BoundsProperty))
            {
                return;
            }

            RenderSelectionBox();
        }

        /// <summary>
        /// Hides both ways of drawing, because either one may be showing the box.
        /// </summary>
        private void HideSelectionVisuals()
        {
            _selectionHandle?.Hide();
            HideFallbackBox();
        }

        private void HideFallbackBox()
        {
            var border = EnsureBorder();
            if (border != null)
            {
                border.IsVisible = false;
            }
        }

        private Line? EnsureCursorLine()
        {
            if (_cursorLine == null)
            {
                _cursorLine = this.FindControl<Line>("CursorLine");
            }

            return _cursorLine;
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
