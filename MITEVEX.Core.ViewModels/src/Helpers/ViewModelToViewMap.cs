/*
 * Maps view model types to view types and creates views from those pairs. ViewModelToViewMap is an
 * observable collection of ViewModelTypeToViewType pairs. GetView takes the runtime type of a view
 * model, finds the entry with exactly that type, and constructs its view type through Activator. A
 * validation handler checks the whole collection for entries with a null side or a repeated view
 * model type.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace MITEVEX.Core.ViewModels.Helpers;

public class ViewModelToViewMap: ObservableCollection<ViewModelTypeToViewType>
{
    /// <summary>
    /// Checks every entry on each change, not just the changed ones. Null types are checked first,
    /// then duplicates by view model type using DynamicData's Duplicates, and the first problem
    /// found throws.
    /// </summary>
    private void ViewModelToViewMap_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        if (this.Any(vmToV => vmToV.ViewModelType == null || vmToV.ViewType == null))
        {
            throw new Exception("Usage Error: ViewModelToViewMaps contains entrie(s) that have either ViewModel or View null. Neither is allowed.");
        }

        var duplicate = DynamicData.Kernel.EnumerableEx.Duplicates(this, vmToView => vmToView.ViewModelType).FirstOrDefault();
        if (duplicate != null)
        {
            throw new Exception("Usage Error: No View Models allowed, type " + duplicate.ViewModelType.Name + " is duplicate.");
        }
    }

    public object GetViewByViewModelType(Type viewModelType)
    {
        // The lookup compares types exactly, so a view model derived from a mapped type matches
        // nothing. First throws InvalidOperationException when there is no match, and Activator
        // needs a public parameterless constructor on the view type.
        return Activator.CreateInstance(this.First(item => item.ViewModelType == viewModelType).ViewType)!;
    }

    public object GetView(object viewModel)
    {
        if (viewModel == null)
            throw new Exception("Usage Error: ViewModelToViewMap should always pass a non-null view model");

        var viewType = viewModel.GetType();

        return this.GetViewByViewModelType(viewType);
    }
}

/// <summary>
/// One entry of the map: a view model type and the view type created for it.
/// </summary>
public class ViewModelTypeToViewType
{
    public Type? ViewModelType { get; set; }

    public Type? ViewType { get; set; }
}

public interface IViewModelToViewService
{
    void AddViewModelToView(Type viewModelType, Type viewType);
}
