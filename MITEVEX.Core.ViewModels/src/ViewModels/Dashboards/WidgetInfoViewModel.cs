/*
 * Describes a widget type that can be added to a dashboard: its title, thumbnail, Type and whether
 * it is in use. The generic subclass fixes the type and keeps an optional setup action, which
 * Initialise runs on a widget of that type. CreateAvailableInstance returns a fresh descriptor
 * with a new id and the same settings. RemoveWidgetCommand closes the first dockable in the
 * current layout whose runtime type equals WidgetType.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Linq;
using System.Reactive;
using System.Windows.Input;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels.Docking;

namespace MITEVEX.Core.ViewModels.ViewModels.Dashboards;

public class WidgetInfoViewModel<T> : WidgetInfoViewModel where T : IWidget
{
    private readonly Action<T>? _initialiseAction;

    public WidgetInfoViewModel(string title, string thumbnailName, Action<T>? initialiseAction = null) :
        base(title, thumbnailName, typeof(T))
    {
        _initialiseAction = initialiseAction;
    }

    /// <summary>
    /// A widget of any other type is ignored without error.
    /// </summary>
    public override void Initialise(object widget)
    {
        if (widget is T t)
        {
            _initialiseAction?.Invoke(t);
        }
    }

    public override WidgetInfoViewModel CreateAvailableInstance()
    {
        return new WidgetInfoViewModel<T>(Title, ThumbnailBaseName, _initialiseAction);
    }
}

public abstract partial class WidgetInfoViewModel : WidgetViewModel
{
    [ObservableProperty]
    private bool _isInUse;

    public abstract void Initialise(object widget);

    public abstract WidgetInfoViewModel CreateAvailableInstance();

    protected WidgetInfoViewModel(string title, string thumbnailName, Type widgetType) : base(title)
    {
        // Every descriptor gets its own id, so copies made by CreateAvailableInstance never share
        // one.
        Id = Guid.NewGuid().ToString();
        WidgetType = widgetType;
        ThumbnailBaseName = thumbnailName;
        RemoveWidgetCommand = ReactiveCommand.Create(RemoveWidget);
        GetThumbnailTheme();
    }

    public Type WidgetType { get; }

    [ObservableProperty]
    private string? _thumbnailThemedName;

    public ICommand RemoveWidgetCommand { get; }

    protected string? ThumbnailBaseName { get; }

    /// <summary>
    /// Resolves ThumbnailThemedName from the base name through the platform asset service; it runs
    /// once in the constructor and can be called again to resolve it afresh.
    /// </summary>
    public void GetThumbnailTheme()
    {
        ThumbnailThemedName = PlatformServices.Assets.GetThemeAwareImageName(ThumbnailBaseName, "MITEVEX.Views",
            "DefaultWidget", true);
    }

    private void RemoveWidget()
    {
        if (Factory is not DockFactoryBase factory)
        {
            return;
        }

        if (factory.LayoutRoot is not null)
        {
            // The match is on exact runtime type, so subclasses of WidgetType do not match, and
            // only the first match is closed.
            var widget = factory.Find(factory.LayoutRoot, x => x.GetType() == WidgetType).FirstOrDefault();
            if (widget is not null)
            {
                factory.CloseDockable(widget);
            }
        }
    }
}
