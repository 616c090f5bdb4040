/*
 * Lets subclasses of two behavior base classes collect their cleanup in a CompositeDisposable
 * instead of returning an IDisposable. Each sealed override creates the composite, passes it to
 * the subclass hook, and returns it to the base class.
 */
using Avalonia.Xaml.Interactions.Custom;
using System;
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Input;
using Avalonia.Xaml.Interactivity;

namespace VirtualGrid.Avalonia.Behaviors;

public abstract class LegacyDisposingBehavior<T> : DisposingBehavior<T> where T : AvaloniaObject
{
    protected sealed override IDisposable OnAttachedOverride()
    {
        var d = new CompositeDisposable();
        try
        {
            OnAttached(d);
        }
        catch
        {
            // Disposes whatever the hook added before it threw, because the composite is never
            // returned in that case.
            d.Dispose();
            throw;
        }

        return d;
    }

    protected abstract void OnAttached(CompositeDisposable disposables);
}

public abstract class LegacyAttachedToVisualTreeBehavior<T> : AttachedToVisualTreeBehavior<T> where T : global::Avalonia.Visual
{
    protected sealed override IDisposable OnAttachedToVisualTreeOverride()
    {
        var disposable = new CompositeDisposable();
        try
        {
            OnAttachedToVisualTree(disposable);
        }
        catch
        {
            disposable.Dispose();
            throw;
        }

        return disposable;
    }

    protected abstract void OnAttachedToVisualTree(CompositeDisposable disposable);
}
