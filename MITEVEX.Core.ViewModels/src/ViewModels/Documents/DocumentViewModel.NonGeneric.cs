/*
 * Base for document tabs that passes its docking lifecycle on to child contents. Subclasses
 * register IDockableContent instances. Each lifecycle override runs the base handling first, then
 * calls the matching method on every registered content and waits for all of them together.
 */
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.ComponentModel;
using Dock.Model.Controls;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MITEVEX.Core.ViewModels.ViewModels.Documents;

public abstract partial class DocumentViewModel : DockableViewModel, IDocument
{
    #region Private Fields

    /// <summary>
    /// Registered contents in registration order; every lifecycle override reads this list.
    /// </summary>
    private readonly List<IDockableContent> _dockableContents;

    #endregion

    #region Constructors

    protected DocumentViewModel(string title, string? iconName = null) : base(title)
    {
        IconName = iconName;
        DockGroup = "Documents";

        _dockableContents = new List<IDockableContent>();
    }

    #endregion

    #region Observable Fields

    [ObservableProperty] private string? _iconName;
    [ObservableProperty] private string? _exchangeIconName;

    #endregion

    #region Protected Methods
    
    /// <summary>
    /// Adds a <see cref="IDockableContent"/> to the list of managed <see cref="IDockableContent"/>s.
    /// </summary>
    /// <param name="content">The content to add</param>
    protected void RegisterIDockableContent(IDockableContent content)
    {
        // A content that is already registered is skipped, so it is not called twice for one
        // lifecycle event.
        if (!_dockableContents.Contains(content))
        {
            _dockableContents.Add(content);
        }
    }

    #endregion

    #region Overrides of DockableViewModel

    protected override async Task OnInitialized()
    {
        await base.OnInitialized();
        
        // Contents run concurrently, and the await ends only when all of them finish; with none
        // registered, WhenAll completes at once.
        await Task.WhenAll(_dockableContents.Select(x => x.InitializeAsync()));
    }

    protected override async Task OnOpened()
    {
        await base.OnOpened();
        
        await Task.WhenAll(_dockableContents.Select(x => x.StartAsync()));
    }

    protected override async Task OnClosed()
    {
        await base.OnClosed();
        
        await Task.WhenAll(_dockableContents.Select(x => x.StopAsync()));
    }

    protected override async Task OnSelected()
    {
        await base.OnSelected();
        
        // Selecting the tab resumes the contents, and deselecting it (below) pauses them.
        await Task.WhenAll(_dockableContents.Select(x => x.ResumeAsync()));
    }

    protected override async Task OnDeselected()
    {
        await base.OnDeselected();
        
        await Task.WhenAll(_dockableContents.Select(x => x.PauseAsync()));
    }

    #endregion
}
