using CommunityToolkit.Mvvm.ComponentModel;

namespace VirtualGrid.Common;

/// <summary>
/// Canonical anchor point for all MVVM ViewModels.
/// Inherits from ObservableObject which provides:
/// - INotifyPropertyChanged implementation
/// - CallerMemberName attribute support
///
/// All ViewModels should inherit from this class rather than creating
/// custom INotifyPropertyChanged implementations or using third-party base classes.
/// </summary>
public class ViewModelBase : ObservableObject
{
}
