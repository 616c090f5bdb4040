/*
 * Widget view model that wraps one piece of dockable content and forwards its lifecycle to it.
 * Initialisation configures the data grid when the content has one and grid configuration is not
 * disabled, then initialises the content; opening starts the content and closing stops it.
 */
using System.Runtime.Serialization;
using System.Threading.Tasks;
using MITEVEX.Core.ViewModels.ViewModels.Docking;

namespace MITEVEX.Core.ViewModels.ViewModels.Dashboards;

[DataContract]
public abstract class WidgetViewModel<T> : WidgetViewModel, IDockableWidgetViewModel where T : IDockableContent
{
    protected WidgetViewModel(T content, string title) : base(title)
    {
        Content = content;
    }

    [DataMember]
    public T? Content { get; protected set; }

    public IDockableContent? DockableContent => Content;

    protected override async Task OnInitialized()
    {
        if (Content is IHasDataGrid gridWidget && !DisableGridConfiguration)
        {
            ConfigureGridAction?.Invoke(this, gridWidget.DataGrid);
        }

        await Content!.InitializeAsync();
    }

    protected override Task OnOpened() => Content!.StartAsync();

    protected override Task OnClosed() => Content!.StopAsync();
}
