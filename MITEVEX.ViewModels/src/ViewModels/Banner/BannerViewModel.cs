/*
 * Keeps a list of registered banner items and exposes the visible one with the highest priority as
 * CurrentBannerMessage. It recomputes this on each registration and whenever an item raises a
 * change of IsVisible or Priority.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.ViewModels.ViewModels.Banner.BannerItemViewModels;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace MITEVEX.ViewModels.ViewModels.Banner;

public partial class BannerViewModel : ViewModelBase
{
    private ObservableCollection<BannerItemBaseViewModel> _registeredBannerItems = null!;
    [ObservableProperty] public partial BannerItemBaseViewModel? CurrentBannerMessage { get; private set; }

    /// <summary>
    /// Registers a banner item.
    /// </summary>
    public void RegisterItem(BannerItemBaseViewModel bannerItemViewModel)
    {
        // The collection is created on first registration; until then ShowHighestPriorityMessage
        // sees null and sets no current message.
        _registeredBannerItems ??= [];

        _registeredBannerItems.Add(bannerItemViewModel);

        bannerItemViewModel.Initialize();

        bannerItemViewModel.PropertyChanged += OnBannerItemStatusChanged;

        ShowHighestPriorityMessage();
    }

    private void OnBannerItemStatusChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(BannerItemBaseViewModel.IsVisible) ||
            args.PropertyName == nameof(BannerItemBaseViewModel.Priority))
            ShowHighestPriorityMessage();
    }

    private void ShowHighestPriorityMessage()
    {
        // MaxBy gives null when no item is visible. When priorities tie, the earliest registered
        // item wins.
        CurrentBannerMessage = _registeredBannerItems?.Where(m => m.IsVisible)
                                                     .MaxBy(m => m.Priority);
    }
}
