/*
 * Registers its own banner item with the app's banner view model and exposes commands to show or
 * hide it, and to have the billing cashier refresh the minimum amount due. The priority list holds
 * every BannerPriority value, so one can be picked in the view.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Engine.Billing;
using MITEVEX.Models.Enums;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.ViewModels.Banner.BannerItemViewModels;
using MITEVEX.ViewModels.ViewModels.DevTools;

namespace BriveZa.DevTools.ViewModels.BannerDevTools;

[DevToolName("Banner Tester")]
public partial class DevToolsBannerTesterViewModel : DevToolViewModelBase
{
    private readonly Cashier _cashier;
    private readonly ILogger _logger;

    public IEnumerable<BannerPriority> PriorityOptions => Enum.GetValues<BannerPriority>();
    public TestBannerViewModel Banner { get; } = new();

    public DevToolsBannerTesterViewModel(
        MITEVEX.ViewModels.ViewModels.Banner.BannerViewModel bannerViewModel, 
        Cashier cashier,
        ILogger logger) : base(default(DialogSize?))
    {
        _cashier = cashier;
        _logger = logger;
        // Registered once here, so the show and hide commands act on an item the banner view model
        // already tracks.
        bannerViewModel.RegisterItem(Banner);
    }

    [RelayCommand]
    private void ShowBanner() => Banner.Show();

    [RelayCommand]
    private void HideBanner() => Banner.Hide();

    [RelayCommand]
    private async Task RefreshBillingBanner()
    {
        // A failed refresh is logged through the UI logger instead of escaping the command.
        try
        {
            await _cashier.UpdateMinAmountDue();
        }
        catch (Exception ex)
        {
            await _logger.Error_UI(ex, nameof(RefreshBillingBanner));
        }
    }
}

public partial class TestBannerViewModel : BannerItemBaseViewModel
{
    [ObservableProperty]
    public partial string? Message { get; set; }

    /// <summary>
    /// Visibility comes only from the base class's IsVisible; Message is an observable property the
    /// view can bind to.
    /// </summary>
    public void Show() => IsVisible = true;

    public void Hide() => IsVisible = false;
}
