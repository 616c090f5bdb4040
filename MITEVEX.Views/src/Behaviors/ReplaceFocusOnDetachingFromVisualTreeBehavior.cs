/*
 * Moves keyboard focus to ControlToFocusOn after the associated control leaves the visual tree,
 * but only when no element in the target's top level is focused. OnAttached hooks the control's
 * detach event and OnDetaching unhooks it. The detach handler does not set focus itself: it posts
 * UpdateFocus to the UI dispatcher, which checks the target again when it runs. Exceptions in each
 * step are logged rather than thrown.
 */
using System;
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MITEVEX.Core.Views.Behaviors;
using MITEVEX.Utilities;
using VirtualGrid.Avalonia.Behaviors;

namespace MITEVEX.Views.Behaviors;

public class ReplaceFocusOnDetachingFromVisualTreeBehavior : LegacyDisposingBehavior<Control>
{
    public static readonly StyledProperty<Control?> ControlToFocusOnProperty = AvaloniaProperty.Register<ReplaceFocusOnDetachingFromVisualTreeBehavior, Control?>(
            nameof(ControlToFocusOn));

    /// <summary>
    /// Marked so XAML can name the target element instead of binding to it.
    /// </summary>
    [ResolveByName]
    public Control? ControlToFocusOn
    {
        get => GetValue(ControlToFocusOnProperty);
        set => SetValue(ControlToFocusOnProperty, value);
    }

    protected override void OnAttached(CompositeDisposable disposables)
    {
        try
        {
            if(AssociatedObject == null)
            {
                return;
            }

            // Removing before adding keeps a single subscription if OnAttached runs again for the
            // same control, so one detach never fires the handler twice.
            AssociatedObject.DetachedFromVisualTree -= OnControlDetachedFromVisualTree;
            AssociatedObject.DetachedFromVisualTree += OnControlDetachedFromVisualTree;
        }
        catch(Exception ex)
        {
            GlobalServices.Logger.Error_UI(ex, nameof(OnAttached));
        }
    }

    private void OnControlDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs args)
    {
        try
        {
            if(ControlToFocusOn == null)
            {
                return;
            }

            // Posted rather than run inline, so the focus check happens only after the current
            // detach handling has returned.
            Dispatcher.UIThread.Post(UpdateFocus);
        }
        catch(Exception ex)
        {
            GlobalServices.Logger.Error_UI(ex, nameof(OnControlDetachedFromVisualTree));
        }
    }

    private void UpdateFocus()
    {
        try
        {
            // Skips a target that is detached itself, since it cannot take focus, or that already
            // has focus.
            if(!ControlToFocusOn.IsAttachedToVisualTree() || ControlToFocusOn.IsFocused)
            {
                return;
            }

            // Leaves focus alone when some element already holds it; if the top level or its focus
            // manager cannot be found, the chain yields null and focus is still tried.
            if(TopLevel.GetTopLevel(ControlToFocusOn)
                       ?.FocusManager
                       ?.GetFocusedElement() !=
               null)
            {
                return;
            }

            ControlToFocusOn.Focus();
        }
        catch(Exception ex)
        {
            GlobalServices.Logger.Error_UI(ex, nameof(OnControlDetachedFromVisualTree));
        }
    }

    protected override void OnDetaching()
    {
        try
        {
            var associatedObject = AssociatedObject;

            if(associatedObject == null)
            {
                return;
            }

            associatedObject.DetachedFromVisualTree -= OnControlDetachedFromVisualTree;
        }
        catch(Exception ex)
        {
            GlobalServices.Logger.Error_UI(ex, nameof(OnDetaching));
        }
    }
}
