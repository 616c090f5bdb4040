/*
 * A docking host window that can carry a shell context object and own a dependency-injection
 * service scope. The context is exposed as an Avalonia direct property so it can be bound and
 * raise change notifications. On close, the owned scope is disposed if set; otherwise a disposable
 * shell context is disposed instead.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Themes.Fluent;
using Dock.Avalonia.Controls;
using Dock.Model.Adapters;
using Dock.Model.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace MITEVEX.Views.Views.Docking;

[PseudoClasses(":normal", ":minimized", ":maximized", ":fullscreen")]
public class SwHostWindow : HostWindow
{
    private object _shellContext;

    public SwHostWindow()
    {
    }

    /// <summary>
    /// Styles are looked up by SwHostWindow rather than by the base window type.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(SwHostWindow);

    public object ShellContext
    {
        get => _shellContext;
        set => SetAndRaise(ShellContextProperty, ref _shellContext, value);
    }

    public Microsoft.Extensions.DependencyInjection.IServiceScope OwnedServiceScope { get; set; }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        var scope = OwnedServiceScope;
        if (scope is not null)
        {
            // Cleared before disposing, so the property never points at a disposed scope.
            OwnedServiceScope = null;
            scope.Dispose();
        }
        else if (ShellContext is IDisposable disposable)
        {
            disposable.Dispose();
        }
    }

    public static readonly DirectProperty<SwHostWindow, object> ShellContextProperty =
        AvaloniaProperty.RegisterDirect<SwHostWindow, object>(
            nameof(ShellContext),
            o => o.ShellContext,
            (o, v) => o.ShellContext = v);
}
