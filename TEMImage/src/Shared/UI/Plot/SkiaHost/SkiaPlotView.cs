/*
 * Avalonia control that hosts an OxyPlot model and draws it with SkiaSharp into a reusable
 * writeable bitmap, which is then drawn scaled into the control's bounds. Model property changes
 * and visual-tree attach/detach bind the model to this view as its plot view. InvalidatePlot sets
 * dirty flags that the next Render consumes by calling the model's Update before drawing. Pointer,
 * touch and wheel input is converted to OxyPlot event args and passed to the assigned or default
 * controller, which calls back into the tracker, zoom-rectangle and cursor methods; these store
 * overlay state that the next render paints over the plot. After a render that changes the model's
 * plot area, PlotAreaChanged is posted to the UI thread.
 */
using System;
using SkiaSharp;
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Styling;
using System.Collections.Generic;
using OxyPlot;
using OxyPlot.SkiaSharp;

namespace TEMImage.Shared.UI.Plot.SkiaHost
{
    public class SkiaPlotView : Control, IPlotView
    {
        /// <summary>
        /// Changes to this property are routed through OnPropertyChanged to OnModelChanged, which
        /// attaches the model to this view.
        /// </summary>
        public static readonly StyledProperty<PlotModel?> ModelProperty =
            AvaloniaProperty.Register<SkiaPlotView, PlotModel?>(nameof(Model));

        /// <summary>
        /// Shares Border's background property; it fills the control before the plot is drawn and
        /// is the fallback clear colour in ResolveClearColor.
        /// </summary>
        public static readonly StyledProperty<IBrush?> BackgroundProperty =
            Border.BackgroundProperty.AddOwner<SkiaPlotView>();

        public static readonly StyledProperty<IPlotController?> ControllerProperty =
            AvaloniaProperty.Register<SkiaPlotView, IPlotController?>(nameof(Controller));

        /// <summary>
        /// Model this view has attached itself to, compared by reference so that setting the same
        /// model again does not re-attach it.
        /// </summary>
        private PlotModel? _attachedModel;
        private IPlotController? _defaultController;
        /// <summary>
        /// Both flags start true, so the first render runs a full Update including data.
        /// </summary>
        private bool _updateRequired = true;
        private bool _updateDataRequired = true;

        /// <summary>
        /// Bitmap sized in device pixels; it is recreated when the pixel size changes and disposed
        /// on detach.
        /// </summary>
        private WriteableBitmap? _bitmap;
        private OxyRect? _zoomRectangle;
        private TrackerHitResult? _tracker;
        /// <summary>
        /// Starts as the default rectangle, so the first render raises PlotAreaChanged whenever the
        /// plot area differs from it.
        /// </summary>
        private OxyRect _lastPlotArea;
        /// <summary>
        /// Last known position per touch pointer id, used to turn successive moves into translation
        /// deltas.
        /// </summary>
        private readonly Dictionary<int, Point> _touchPositions = [];

	    public event System.EventHandler? PlotAreaChanged;

        public PlotModel? Model
        {
            get => GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        public IBrush? Background
        {
            get => GetValue(BackgroundProperty);
            set => SetValue(BackgroundProperty, value);
        }

        public IPlotController? Controller
        {
            get => GetValue(ControllerProperty);
            set => SetValue(ControllerProperty, value);
        }

        public PlotModel? ActualModel => Model;
        Model? IView.ActualModel => Model;

        /// <summary>
        /// Without an assigned Controller, one PlotController is created on first use and reused
        /// afterwards.
        /// </summary>
        public IController ActualController => Controller ?? (_defaultController ??= new PlotController());

        /// <summary>
        /// In device-independent units, not bitmap pixels.
        /// </summary>
        public OxyRect ClientArea => new(0, 0, Bounds.Width, Bounds.Height);

        public void InvalidatePlot(bool updateData = true)
        {
            _updateRequired = true;
            // Data updates accumulate until a render clears them: InvalidatePlot(true) followed by
            // InvalidatePlot(false) still updates data on the next render.
            _updateDataRequired |= updateData;

            // Off the UI thread, the repaint request is posted rather than issued directly.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(InvalidateVisual);
                return;
            }

            // While a render pass is active, the repaint is posted at Render priority instead of
            // invalidating from inside the pass.
            if (PlotRenderPass.IsActive)
            {
                Dispatcher.UIThread.Post(InvalidateVisual, DispatcherPriority.Render);
                return;
            }

            InvalidateVisual();
        }

        /// <summary>
        /// The overlay methods only store state and request a repaint. They leave _updateRequired
        /// alone, so the model is redrawn without calling Update.
        /// </summary>
        public void ShowZoomRectangle(OxyRect rectangle)
        {
            _zoomRectangle = rectangle;
            InvalidateVisual();
        }

        public void HideZoomRectangle()
        {
            _zoomRectangle = null;
            InvalidateVisual();
        }

        public void ShowTracker(TrackerHitResult trackerHitResult)
        {
            _tracker = trackerHitResult;
            InvalidateVisual();
        }

        public void HideTracker()
        {
            _tracker = null;
            InvalidateVisual();
        }

        /// <summary>
        /// Does nothing when the control has no top level or the top level has no clipboard.
        /// </summary>
        public void SetClipboardText(string? text)
        {
            var topLevel = TopLevel.GetTopLevel(this);
            topLevel?.Clipboard?.SetTextAsync(text);
        }

        public void SetCursorType(CursorType cursorType)
        {
            // Cursor types without a mapping fall back to the arrow.
            Cursor = new Cursor(cursorType switch
            {
                CursorType.ZoomRectangle => StandardCursorType.Cross,
                CursorType.Pan => StandardCursorType.SizeAll,
                CursorType.ZoomHorizontal => StandardCursorType.SizeWestEast,
                CursorType.ZoomVertical => StandardCursorType.SizeNorthSouth,
                _ => StandardCursorType.Arrow
            });
        }

        public override void Render(DrawingContext context)
        {
            // The scope from PlotRenderPass.Enter is held for the whole render; InvalidatePlot
            // checks it to avoid invalidating synchronously mid-render.
            using var _ = PlotRenderPass.Enter();
            RenderCore(context);
        }

        private void RenderCore(DrawingContext context)
        {
            var bounds = Bounds;
            // A zero-size control draws nothing, not even its background.
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                return;
            }

            if (Background != null)
            {
                context.FillRectangle(Background, new Rect(bounds.Size));
            }

            IPlotModel? plotModel = ActualModel;
            if (plotModel == null)
            {
                return;
            }

            var renderScaling = VisualRoot?.RenderScaling ?? 1.0;
            // Bounds are scaled to device pixels and rounded up, with at least 1 per side. For
            // example, width 100.5 at scaling 1.5 gives 150.75, which becomes 151.
            var pixelSize = new PixelSize(
                Math.Max(1, (int)Math.Ceiling(bounds.Width * renderScaling)),
                Math.Max(1, (int)Math.Ceiling(bounds.Height * renderScaling)));

            // The bitmap uses a fixed 96 DPI, so only its pixel size decides reuse. Resizing or a
            // scaling change disposes it and allocates a new one.
            if (_bitmap == null || ((Bitmap)_bitmap).PixelSize != pixelSize)
            {
                ((Bitmap?)_bitmap)?.Dispose();
                _bitmap = new WriteableBitmap(
                    pixelSize,
                    new Vector(96.0, 96.0),
                    PixelFormat.Bgra8888,
                    AlphaFormat.Premul);
            }

            // Update runs before drawing so the model's layout matches the pending changes.
            // Clearing both flags here makes later renders skip Update until InvalidatePlot is
            // called again.
            if (_updateRequired)
            {
                plotModel.Update(_updateDataRequired);
                _updateRequired = false;
                _updateDataRequired = false;
            }

            // The Skia surface writes straight into the locked bitmap memory. Its colour type and
            // alpha mode match the bitmap's Bgra8888 premultiplied format so pixels need no
            // conversion.
            using (var framebuffer = _bitmap.Lock())
            using (var surface = SKSurface.Create(
                new SKImageInfo(
                    pixelSize.Width,
                    pixelSize.Height,
                    SKColorType.Bgra8888,
                    SKAlphaType.Premul),
                framebuffer.Address,
                framebuffer.RowBytes))
            {
                var canvas = surface.Canvas;
                canvas.Clear(ResolveClearColor(plotModel));

                // DpiScale lets the model draw in device-independent coordinates onto the
                // device-pixel canvas.
                using var skiaRenderContext = new SkiaRenderContext
                {
                    SkCanvas = canvas,
                    RenderTarget = RenderTarget.Screen,
                    DpiScale = (float)renderScaling
                };

                plotModel.Render(skiaRenderContext, new OxyRect(0, 0, bounds.Width, bounds.Height));

                // Overlays are drawn after the plot so they appear on top of it.
                if (_tracker is { } tracker)
                {
                    DrawTracker(skiaRenderContext, tracker);
                }

                if (_zoomRectangle is { } zoom)
                {
                    // The zoom rectangle bypasses the render context, so it receives the scaling
                    // explicitly.
                    DrawZoomRectangle(canvas, zoom, renderScaling);
                }
            }

            // The device-pixel bitmap is mapped back into the control's device-independent bounds.
            context.DrawImage(
                _bitmap,
                new Rect(0, 0, pixelSize.Width, pixelSize.Height),
                new Rect(bounds.Size));
	        // ActualModel returns a PlotModel, so this cast holds whenever a model was drawn.
	        var plotArea = ((PlotModel)plotModel).PlotArea;
	        if (!plotArea.Equals(_lastPlotArea)) {
		        _lastPlotArea = plotArea;
		        // Posted so that handlers run after the render pass rather than inside it.
		        Dispatcher.UIThread.Post(() => PlotAreaChanged?.Invoke(this, System.EventArgs.Empty));
	        }
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            if (change.Property == ModelProperty)
            {
                OnModelChanged(change.GetNewValue<PlotModel?>());
                return;
            }

            if (change.Property == BackgroundProperty)
            {
                InvalidateVisual();
            }
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);

            // Detaching released the model, so a model still set on the property is attached again
            // when the control returns to the tree.
            if (Model is { } model && !ReferenceEquals(_attachedModel, model))
            {
                AttachModel(model);
                InvalidatePlot(true);
            }
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            ((Bitmap?)_bitmap)?.Dispose();
            _bitmap = null;
            ReleaseModel();
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            if (e.Handled)
            {
                return;
            }

            // A touch start is sent with zero translation and unit scale. The pointer is captured
            // so its moves keep arriving here.
            if (e.Pointer.Type == PointerType.Touch)
            {
                var touchPosition = e.GetPosition(this);
                _touchPositions[e.Pointer.Id] = touchPosition;
                e.Pointer.Capture(this);
                e.Handled = ActualController.HandleTouchStarted(this, new OxyTouchEventArgs
                {
                    Position = ToScreenPoint(touchPosition),
                    DeltaTranslation = new OxyPlot.ScreenVector(0, 0),
                    DeltaScale = new OxyPlot.ScreenVector(1, 1)
                });
                return;
            }

            var point = e.GetCurrentPoint(this);
            var button = ToMouseButton(point.Properties.PointerUpdateKind);
            // Presses not mapped to a button are ignored without capturing the pointer.
            if (button == OxyMouseButton.None)
            {
                return;
            }

            e.Pointer.Capture(this);
            e.Handled = ActualController.HandleMouseDown(this, new OxyMouseDownEventArgs
            {
                ChangedButton = button,
                ClickCount = e.ClickCount,
                Position = ToScreenPoint(point.Position),
                ModifierKeys = ToModifierKeys(e.KeyModifiers)
            });
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            if (e.Handled)
            {
                return;
            }

            if (e.Pointer.Type == PointerType.Touch)
            {
                var position = e.GetPosition(this);
                // A move with no recorded start is only recorded. Otherwise the delta is the
                // change since the last move: (10,20) to (15,18) gives (5,-2).
                if (_touchPositions.TryGetValue(e.Pointer.Id, out var previousPosition))
                {
                    e.Handled = ActualController.HandleTouchDelta(this, new OxyTouchEventArgs
                    {
                        Position = ToScreenPoint(position),
                        DeltaTranslation = new OxyPlot.ScreenVector(
                            position.X - previousPosition.X,
                            position.Y - previousPosition.Y),
                        DeltaScale = new OxyPlot.ScreenVector(1, 1)
                    });
                }

                _touchPositions[e.Pointer.Id] = position;
                return;
            }

            e.Handled = ActualController.HandleMouseMove(this, new OxyMouseEventArgs
            {
                Position = ToScreenPoint(e.GetPosition(this)),
                ModifierKeys = ToModifierKeys(e.KeyModifiers)
            });
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            // Capture is released even when the event was already handled.
            e.Pointer.Capture(null);

            if (e.Pointer.Type == PointerType.Touch)
            {
                // The touch record is removed even when the event was already handled, so a stale
                // start position is not reused.
                _touchPositions.Remove(e.Pointer.Id);
                if (!e.Handled)
                {
                    e.Handled = ActualController.HandleTouchCompleted(this, new OxyTouchEventArgs
                    {
                        Position = ToScreenPoint(e.GetPosition(this)),
                        DeltaTranslation = new OxyPlot.ScreenVector(0, 0),
                        DeltaScale = new OxyPlot.ScreenVector(1, 1)
                    });
                }
                return;
            }

            if (e.Handled)
            {
                return;
            }
            e.Handled = ActualController.HandleMouseUp(this, new OxyMouseEventArgs
            {
                Position = ToScreenPoint(e.GetPosition(this)),
                ModifierKeys = ToModifierKeys(e.KeyModifiers)
            });
        }

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            if (e.Handled)
            {
                return;
            }

            e.Handled = ActualController.HandleMouseWheel(this, new OxyMouseWheelEventArgs
            {
                Position = ToScreenPoint(e.GetPosition(this)),
                ModifierKeys = ToModifierKeys(e.KeyModifiers),
                Delta = (int)((e.Delta.Y + e.Delta.X) * 120)
            });
        }

        protected override void OnPointerEntered(PointerEventArgs e)
        {
            base.OnPointerEntered(e);
            // Enter and leave results are not stored in e.Handled.
            ActualController.HandleMouseEnter(this, new OxyMouseEventArgs
            {
                Position = ToScreenPoint(e.GetPosition(this)),
                ModifierKeys = ToModifierKeys(e.KeyModifiers)
            });
        }

        protected override void OnPointerExited(PointerEventArgs e)
        {
            base.OnPointerExited(e);
            ActualController.HandleMouseLeave(this, new OxyMouseEventArgs
            {
                Position = ToScreenPoint(e.GetPosition(this)),
                ModifierKeys = ToModifierKeys(e.KeyModifiers)
            });
        }

        private void AttachModel(PlotModel model)
        {
            // A model still bound to another view is detached from it first, so this view takes it
            // over.
            if (model.PlotView != null && !ReferenceEquals(model.PlotView, this))
            {
                ((IPlotModel)model).AttachPlotView(null!);
            }

            ((IPlotModel)model).AttachPlotView(this);
            _attachedModel = model;
        }

        private void ReleaseModel()
        {
            // The model's view link is cleared only if it still points here. A model already taken
            // over by another view keeps that view.
            if (_attachedModel != null && ReferenceEquals(_attachedModel.PlotView, this))
            {
                ((IPlotModel)_attachedModel).AttachPlotView(null!);
            }

            _attachedModel = null;
        }

        private void OnModelChanged(PlotModel? newModel)
        {
            // Reassigning the model already attached neither re-attaches nor invalidates.
            if (ReferenceEquals(_attachedModel, newModel))
            {
                return;
            }

            ReleaseModel();
            if (newModel != null)
            {
                AttachModel(newModel);
            }

            InvalidatePlot();
        }

        /// <summary>
        /// The model's visible background wins, then a solid-colour control background. Any other
        /// brush, or none, gives transparent.
        /// </summary>
        private SKColor ResolveClearColor(IPlotModel plotModel)
        {
            if (plotModel.Background.IsVisible())
            {
                return ToSkColor(plotModel.Background);
            }

            if (Background is ISolidColorBrush solid)
            {
                var color = solid.Color;
                return new SKColor(color.R, color.G, color.B, color.A);
            }

            return SKColors.Transparent;
        }

        private void DrawTracker(SkiaRenderContext renderContext, TrackerHitResult tracker)
        {
            var plotModel = ActualModel;
            if (plotModel == null || string.IsNullOrEmpty(tracker.Text))
            {
                return;
            }

            // A non-positive default font size falls back to 12.
            var fontSize = plotModel.DefaultFontSize > 0 ? plotModel.DefaultFontSize : 12.0;
            // Text is measured with a maximum width of 500 before the padded box is sized.
            var measure = renderContext.MeasureText(tracker.Text, plotModel.DefaultFont, fontSize, 500);
            const double padding = 4;
            var width = measure.Width + padding * 2;
            var height = measure.Height + padding * 2;
            var area = plotModel.PlotArea;
            // The box sits 8 right of and 8 above the hit point, clamped inside the plot area. For
            // example, with area 0 to 400, box width 100 and x 350, the left edge 358 clamps to
            // 300. Math.Max keeps the upper bound at least the lower one when the box is wider
            // than the area.
            var left = Math.Clamp(tracker.Position.X + 8, area.Left, Math.Max(area.Left, area.Right - width));
            var top = Math.Clamp(tracker.Position.Y - height - 8, area.Top, Math.Max(area.Top, area.Bottom - height));
            // The box uses the model background, or white when it is not visible, at alpha 240.
            var background = OxyPlot.OxyColor.FromAColor(240,
                plotModel.Background.IsVisible() ? plotModel.Background : OxyPlot.OxyColors.White);

            // A 6-by-6 marker is centred on the hit point.
            renderContext.DrawEllipse(
                new OxyRect(tracker.Position.X - 3, tracker.Position.Y - 3, 6, 6),
                plotModel.TextColor,
                plotModel.TextColor,
                1,
                EdgeRenderingMode.Adaptive);
            renderContext.DrawRectangle(new OxyRect(left, top, width, height), background, plotModel.TextColor, 1, EdgeRenderingMode.Adaptive);
            renderContext.DrawText(
                new OxyPlot.ScreenPoint(left + padding, top + padding),
                tracker.Text,
                plotModel.TextColor,
                plotModel.DefaultFont,
                fontSize);
        }

        private static void DrawZoomRectangle(SKCanvas canvas, OxyRect zoom, double scale)
        {
            // Zoom coordinates are in device-independent units, so they are multiplied by the
            // scaling to reach canvas pixels.
            var rect = new SKRect(
                (float)(zoom.Left * scale),
                (float)(zoom.Top * scale),
                (float)(zoom.Right * scale),
                (float)(zoom.Bottom * scale));

            using var fill = new SKPaint
            {
                Color = new SKColor(128, 128, 128, 64),
                Style = SKPaintStyle.Fill
            };
            using var stroke = new SKPaint
            {
                Color = new SKColor(128, 128, 128, 255),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1
            };
            // The translucent fill is drawn first, then the opaque outline over its edge.
            canvas.DrawRect(rect, fill);
            canvas.DrawRect(rect, stroke);
        }

        private static SKColor ToSkColor(OxyColor color)
        {
            return new SKColor(color.R, color.G, color.B, color.A);
        }

        private static OxyPlot.ScreenPoint ToScreenPoint(Point point)
        {
            return new OxyPlot.ScreenPoint(point.X, point.Y);
        }

        private static OxyMouseButton ToMouseButton(PointerUpdateKind kind)
        {
            return kind switch
            {
                PointerUpdateKind.LeftButtonPressed => OxyMouseButton.Left,
                PointerUpdateKind.MiddleButtonPressed => OxyMouseButton.Middle,
                PointerUpdateKind.RightButtonPressed => OxyMouseButton.Right,
                PointerUpdateKind.XButton1Pressed => OxyMouseButton.XButton1,
                PointerUpdateKind.XButton2Pressed => OxyMouseButton.XButton2,
                _ => OxyMouseButton.None
            };
        }

        private static OxyModifierKeys ToModifierKeys(KeyModifiers modifiers)
        {
            var result = OxyModifierKeys.None;
            if (modifiers.HasFlag(KeyModifiers.Control))
            {
                result |= OxyModifierKeys.Control;
            }

            if (modifiers.HasFlag(KeyModifiers.Shift))
            {
                result |= OxyModifierKeys.Shift;
            }

            if (modifiers.HasFlag(KeyModifiers.Alt))
            {
                result |= OxyModifierKeys.Alt;
            }

            if (modifiers.HasFlag(KeyModifiers.Meta))
            {
                // The Meta modifier maps to OxyPlot's Windows key flag.
                result |= OxyModifierKeys.Windows;
            }

            return result;
        }
    }
}
