/*
 * Base for a banner item: it holds the priority, visibility and close-button flag, and its close
 * command hides the item. Initialize runs an overridable hook where subclasses subscribe to their
 * service events.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.Enums;
using System.Windows.Input;

namespace MITEVEX.ViewModels.ViewModels.Banner.BannerItemViewModels
{
    public partial class BannerItemBaseViewModel : ViewModelBase
    {
        [ObservableProperty] private BannerPriority priority;
        [ObservableProperty] public partial bool IsVisible { get; set; }
        [ObservableProperty] private bool showCloseButton = true;

        public ICommand CloseCommand { get; } 

        public BannerItemBaseViewModel()
        {
            CloseCommand = ReactiveCommand.Create<bool>(() => IsVisible = false);
        }

        protected virtual void SubscribeToServiceEvents()
        {
        }
        public void Initialize()
        {
            SubscribeToServiceEvents();
        }
    }
}
