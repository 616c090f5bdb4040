/*
 * Tracks which grouping levels of a grid are expanded. Each level's state reports expansion
 * toggles through the shared configuration-changed callback. The wrapping collection view model
 * renumbers each state's Level to its index after any collection change, and converts between one
 * depth number and the per-level flags.
 */
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VirtualGrid.Avalonia.ViewModels.DataGrid;

public partial class GroupLevelStateViewModel(IRaiseConfigurationChanged configurationChanged, int level) : ViewModelBase
{
    private IRaiseConfigurationChanged _configurationChanged = configurationChanged;


    [ObservableProperty]
    private bool _isExpanded = true;

    

    public int Level { get; set; } = level;

    /// <summary>
    /// The generated setter calls this only when the value actually changes, so SetLevel raises one
    /// configuration change per flipped level.
    /// </summary>
    partial void OnIsExpandedChanged(bool value)
    {
        _configurationChanged.RaiseConfigurationChanged();
    }
}

public class GroupLevelStatesViewModel : ViewModelBase
{
    public GroupLevelStatesViewModel(ReadOnlyObservableCollection<GroupLevelStateViewModel> states)
    {
        States = states;
        
        if (States is INotifyCollectionChanged inccStates)
        {
            inccStates.CollectionChanged += InccOnCollectionChanged;
        }
    }

    private void InccOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Replace or NotifyCollectionChangedAction.Move or NotifyCollectionChangedAction.Reset)
        {
            for (int i = 0; i < States.Count; i++)
            {
                States[i].Level = i;
            }
        }    
    }

    public ReadOnlyObservableCollection<GroupLevelStateViewModel> States { get; }
    
    /// <summary>
    /// Counts expanded states up to the first collapsed one; states expanded, collapsed, expanded
    /// give level 1.
    /// </summary>
    public int Level => States.TakeWhile(x => x.IsExpanded).Count();

    public void SetLevel(int level)
    {
        for (int i = 0; i < States.Count; i++)
        {
            // Level 2 expands states 0 and 1 and collapses the rest; level 0 collapses all.
            States[i].IsExpanded = level >= i + 1;
        }
    }
}
