/*
 * Common base giving view models property-change notification through ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace VirtualGrid.Avalonia.ViewModels;

public class ViewModelBase : ObservableObject
{
}
