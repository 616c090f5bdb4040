/*
 * Empty shared base that gives view models property change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TEMImage.Shared.UI.ViewModels
{
    public class ViewModelBase : ObservableObject
    {
    }
}
