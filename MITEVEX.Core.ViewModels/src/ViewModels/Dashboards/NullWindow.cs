/*
 * An IDockWindow that only stores its properties and does nothing as a window. Every method throws
 * NotSupportedException, so any path that tries to show, drag, save, close or activate it fails at
 * once.
 */
using Dock.Model.Core;
using Dock.Model.Controls;

namespace MITEVEX.Core.ViewModels.ViewModels.Dashboards;

public class NullWindow : IDockWindow
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public DockWindowState WindowState { get; set; }
    public bool Topmost { get; set; }
    public DockWindowOwnerMode OwnerMode { get; set; }
    public IDockWindow? ParentWindow { get; set; }
    public bool IsModal { get; set; }
    public bool? ShowInTaskbar { get; set; }
    public IDockable? Owner { get; set; }
    public IFactory? Factory { get; set; }
    public IRootDock? Layout { get; set; }
    public IHostWindow? Host { get; set; }
    /// <summary>
    /// Id and Title start as empty strings rather than null; all properties are plain
    /// auto-properties, so setting Layout or Host has no side effects.
    /// </summary>
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";

    public bool OnClose()
    {
        throw new System.NotSupportedException();
    }

    public bool OnMoveDragBegin()
    {
        throw new System.NotSupportedException();
    }

    public void OnMoveDrag()
    {
        throw new System.NotSupportedException();
    }

    public void OnMoveDragEnd()
    {
        throw new System.NotSupportedException();
    }

    public void Save()
    {
        throw new System.NotSupportedException();
    }

    public void Present(bool isDialog)
    {
        throw new System.NotSupportedException();
    }

    public void Exit()
    {
        throw new System.NotSupportedException();
    }

    public void SetActive()
    {
        throw new System.NotSupportedException();
    }
}
